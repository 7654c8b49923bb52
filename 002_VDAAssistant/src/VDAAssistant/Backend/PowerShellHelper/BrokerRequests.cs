using System;
using System.Collections.Generic;

namespace VDAAssistant.Backend.PowerShellHelper
{
    public static partial class BrokerRequests
    {
        public class DdcNotFoundException : Exception
        {
            public DdcNotFoundException(string message) : base(message) { }
        }

        public static Func<string, string, string> GetVDAFunctionalLevel = (ddc, machine) => throw new NotImplementedException();

        public static Func<string, string, string> GetVDACatalogMinimumFunctionalLevel = (ddc, machine) => throw new NotImplementedException();
    }
}

namespace Obrotro.Broker.Admin.SDK
{
    public class SdkOperationException : Exception
    {
        public SdkOperationException(string message) : base(message) { }
    }
}
