using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.PowerShellHelper
{
    public static partial class BrokerRequests
    {
        /// <summary>
        /// The applications published on this VDA, as the first controller of the VDA lists them
        /// (Get-BrokerApplication of the broker admin commands). Throws DdcNotFoundException when
        /// the VDA has no controller and SdkOperationException when the command reports an error.
        /// </summary>
        public static IEnumerable<ApplicationDetails> GetApplications()
        {
            string ddc = Variable.DDCAddresses.FirstOrDefault(address => !string.IsNullOrEmpty(address));
            if (ddc == null)
            {
                throw new DdcNotFoundException(ResourceHelper.TranslateMessage("F_Fail_List_DDC_Empty"));
            }
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddCommand("Import-Module").AddArgument(BrokerModule).AddStatement()
                    .AddCommand("Get-BrokerApplication").AddParameter("AdminAddress", ddc);
                List<ApplicationDetails> applications = ps.Invoke().Select(app => new ApplicationDetails
                {
                    Name = app.Properties["Name"]?.Value as string,
                    Executable = app.Properties["CommandLineExecutable"]?.Value as string,
                    WorkingDirectory = app.Properties["WorkingDirectory"]?.Value as string
                }).ToList();
                if (ps.Streams.Error.Count > 0)
                {
                    throw new Obrotro.Broker.Admin.SDK.SdkOperationException(ps.Streams.Error[0].ToString());
                }
                return applications;
            }
        }
    }

    public class ApplicationDetails
    {
        public string Name { get; set; }
        public string Executable { get; set; }
        public string WorkingDirectory { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
