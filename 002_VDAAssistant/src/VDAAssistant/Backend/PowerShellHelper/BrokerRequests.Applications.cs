using System;
using System.Collections.Generic;

namespace VDAAssistant.Backend.PowerShellHelper
{
    public static partial class BrokerRequests
    {
        public static IEnumerable<ApplicationDetails> GetApplications() { throw new NotImplementedException(); }
    }

    public class ApplicationDetails
    {
        public string Name { get; set; }
        public string Executable { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
