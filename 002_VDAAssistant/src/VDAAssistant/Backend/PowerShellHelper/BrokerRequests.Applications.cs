using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
            try
            {
                return SystemInfoHelper.RunPowerShell("localhost", "param($AdminAddress) Import-Module " + BrokerModule + "; Get-BrokerApplication -AdminAddress $AdminAddress",
                    new Hashtable { ["AdminAddress"] = ddc }).Select(app => new ApplicationDetails
                {
                    Name = app.Properties["Name"]?.Value as string,
                    Executable = app.Properties["CommandLineExecutable"]?.Value as string,
                    WorkingDirectory = app.Properties["WorkingDirectory"]?.Value as string
                }).ToList();
            }
            catch (Exception ex)
            {
                throw new Obrotro.Broker.Admin.SDK.SdkOperationException(ex.Message);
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
