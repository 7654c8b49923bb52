/*
 * Describes the same controller list in two shapes. The older serializable class uses generic
 * lists and the FarmDiscoveryMethod enum. The data-contract class uses arrays and a plain string
 * method, and its Name and Namespace attributes fix the wire names regardless of the C# member
 * names.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Cds.BrokerAgent
{
    [Serializable]
    public class ListOfDDcsListIfSidsOld
    {
        public List<string> ListOfDDCs { get; set; }

        public List<string> ListOfSids { get; set; }

        public string NonAutoListOfDDCsOrOu { get; set; }

        public FarmDiscoveryMethod NonAutoListOfDDCsMethod { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute(Name="ListOfDDcsListIfSids", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Cds.BrokerAgent")]
    public class ListOfDDcsListIfSids
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name="ListOfDDCs")]
        public string[] ListOfDDCs;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="ListOfSids")]
        public string[] ListOfSids;

        /// <summary>
        /// Held as a plain string rather than FarmDiscoveryMethod, so no enum conversion happens
        /// during serialization.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="NonAutoListOfDDCsMethod")]
        public string NonAutoListOfDDCsMethod;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="NonAutoListOfDDCsOrOu")]
        public string NonAutoListOfDDCsOrOu;
    }

    /// <summary>
    /// NoDiscovery is the zero value, which an unset NonAutoListOfDDCsMethod holds.
    /// </summary>
    public enum FarmDiscoveryMethod
    {
        NoDiscovery,
        OuBaseFarm,
        RegistryBasedFarm,
        AutoListOfDDCs,
        IniFileListOfDDCs
    }
}//namespace Obrotro.Cds.BrokerAgent
