/*
 * Holds one controller found in the directory: its name, DNS host name, distinguished name and the
 * registrar endpoints it publishes. AdFarm.FindControllers builds each one with the parameterless
 * constructor. It then replaces the endpoint list with entries deserialized from the controller's
 * "url" property, and fills the name fields from the controller's computer entry. Both classes are
 * serializable, and RegistrarEndpointInfo keeps a public parameterless constructor, which
 * XmlSerializer needs to rebuild List<RegistrarEndpointInfo>.
 */
namespace Obrotro.Cds.ADSupport
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class AdControllerInfo
    {
        /// <summary>
        /// Chains with empty strings and a null list, so the endpoint list starts empty and
        /// ControllerDn stays null until set.
        /// </summary>
        public AdControllerInfo()
            : this("", "", null)
        {
        }

        public AdControllerInfo(string inControllerName, string inControllerDns, IList<RegistrarEndpointInfo> registrarInfo)
        {
            _controllerName = inControllerName;
            _controllerDns = inControllerDns;
            // A null list leaves the endpoints empty; otherwise the entries are copied into this
            // object's own list, which shares the same endpoint objects.
            if (registrarInfo != null)
            {
                _controllerRegistrarInfo.AddRange(registrarInfo);
            }
        }
        
        public string ControllerName
        {
            get => _controllerName;
            set => _controllerName = value;
        }

        public string ControllerDns
        {
            get => _controllerDns;
            set => _controllerDns = value;
        }

        public string ControllerDn
        {
            get => _controllerDn;
            set => _controllerDn = value;
        }

        /// <summary>
        /// Exposes the live list with no setter, so callers change it in place, as FindControllers
        /// does with Clear and AddRange.
        /// </summary>
        public List<RegistrarEndpointInfo> ControllerRegistrarInfo => _controllerRegistrarInfo;
        
        private readonly List<RegistrarEndpointInfo> _controllerRegistrarInfo = new List<RegistrarEndpointInfo>();

        private string _controllerDn;

        private string _controllerDns;

        private string _controllerName;
    }

    [Serializable]
    public class RegistrarEndpointInfo
    {
        /// <summary>
        /// Starts every field as an empty string rather than null, so deserialized endpoints
        /// missing an element still read as empty text.
        /// </summary>
        public RegistrarEndpointInfo()
        {
            _address = string.Empty;
            _binding = string.Empty;
            _contract = string.Empty;
        }

        public RegistrarEndpointInfo(
          string inAddress,
          string inBinding,
          string inContract)
        {
            _address = inAddress;
            _binding = inBinding;
            _contract = inContract;
        }

        public string Address
        {
            get => _address;
            set => _address = value;
        }

        public string Binding
        {
            get => _binding;
            set => _binding = value;
        }

        public string Contract
        {
            get => _contract;
            set => _contract = value;
        }

        private string _address;

        private string _binding;

        private string _contract;
    }
}
