using System;
using System.Collections.Generic;

namespace VDAAssistant.Backend.PowerShellHelper
{
    public static class BrokerRequests
    {
        public class DdcNotFoundException : Exception
        {
            public DdcNotFoundException(string message) : base(message) { }
        }

        public static Func<string, string, string> GetVDAFunctionalLevel = (ddc, machine) => throw new NotImplementedException();

        public static Func<string, string, string> GetVDACatalogMinimumFunctionalLevel = (ddc, machine) => throw new NotImplementedException();

        public static IEnumerable<ApplicationDetails> GetApplications() { throw new NotImplementedException(); }
    }

    public class ApplicationDetails
    {
        public string Name { get; set; }
        public string Executable { get; set; }
        public string WorkingDirectory { get; set; }
    }
}

namespace Obrotro.Broker.Admin.SDK
{
    public class SdkOperationException : Exception
    {
        public SdkOperationException(string message) : base(message) { }
    }
}
