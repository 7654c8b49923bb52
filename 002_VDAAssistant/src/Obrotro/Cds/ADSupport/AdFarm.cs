namespace Obrotro.Cds.ADSupport
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using VDAAssistant.Backend.LogFile;
    using VDAAssistant.Backend.Utility; //ResourceHelper

    /// <summary>
    /// Represents a farm located by its base OU GUID. Construction binds the OU and checks for the
    /// registration container, the controllers group and a farm SCP with the expected keywords. It
    /// also records the farm name that FindControllers searches for.
    /// </summary>
    internal class AdFarm : IAdFarm
    {
        private DirectoryEntry _mBaseOu;

        private string _mFarmFriendlyName;

        private DirectoryEntry _mServersContainer;

        private DirectoryEntry _mServersGroup;

        /// <summary>
        /// Searches below the base OU for controller SCPs carrying the vendor keyword, the desktop
        /// server keyword and "XDFarm:" plus this farm's name. A match whose computer object raises
        /// a directory COM error is logged and skipped, so the result can be shorter than the match
        /// count, or empty.
        /// </summary>
        public IList<AdControllerInfo> FindControllers()
        {
            List<AdControllerInfo> list = new List<AdControllerInfo>();
            using (DirectorySearcher searcher = new DirectorySearcher(_mBaseOu))
            {
                // A nonzero page size makes the searcher page through the results instead of
                // stopping at the server's size limit.
                searcher.PageSize = 1000;

                // Example: a farm name of "Sales" gives the keyword "XDFarm:Sales".
                string keyword = AdSupportConstants.FarmKeywordPrefix + _mFarmFriendlyName;
                searcher.Filter = string.Concat(new[]
                {
                    "(&(objectCategory=", AdSupportConstants.ScpSchemaClassName,
                    ")(", "keywords",
                    "=", AdSupportConstants.ObrotroVendorGuidKeyword,
                    ")(", "keywords",
                    "=", AdSupportConstants.DesktopServerGuidKeyword,
                    ")(", "keywords",
                    "=", keyword,
                    "))"
                });
                searcher.SearchScope = SearchScope.Subtree;

                using SearchResultCollection results = searcher.FindAll();
                foreach (SearchResult r in results)
                {

                    AdControllerInfo controllerInfo = new AdControllerInfo();

                    // Store Endpoint info (address, binding, contract)
                    if (r.Properties.Contains("url"))
                    {
                        // The "url" attribute holds an XML endpoint list. When it is absent, the
                        // controller is still added with no endpoints.
                        controllerInfo.ControllerRegistrarInfo.Clear();
                        controllerInfo.ControllerRegistrarInfo.AddRange(StringToRegistrarEndpointInfoList(r.Properties["url"][0].ToString()));
                    }

                    // Store Controller Name and Address info
                    try
                    {
                        // The SCP's "name" value is used as the GUID of the controller's computer
                        // object. That object is bound by GUID to read its name, DN and DNS host
                        // name.
                        using DirectoryEntry computerEntry = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, AdSupportConstants.LdapPrefix + "<GUID={0}>", r.Properties["name"][0]));
                        computerEntry.RefreshCache();
                        // Example: "CN=DDC01" becomes "DDC01".
                        controllerInfo.ControllerName = computerEntry.Name.Substring(3); // chop off "CN="
                        controllerInfo.ControllerDn = computerEntry.Properties[AdSupportConstants.DnProperty].Value.ToString();
                        controllerInfo.ControllerDns = computerEntry.Properties[AdSupportConstants.DnsHostName].Value.ToString();

                        list.Add(controllerInfo);
                    }
                    catch (DirectoryServicesCOMException ex)
                    {
                        // Only DirectoryServicesCOMException skips the entry. The loop then
                        // continues with the next match.
                        FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", ex.Message));
                        continue;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Throws ArgumentNullException for an empty GUID or a null provider. A null
        /// serversGroupGuid makes the controllers group be looked up by name under the base OU.
        /// </summary>
        public static AdFarm FromGuid(string baseOuGuid, AdProvider provider, string serversGroupGuid)
        {
            FileLog.Instance.DebugFormat("BaseOUGuid = {0}, ServersGroupGuid = {1}", baseOuGuid, serversGroupGuid);
            if (string.IsNullOrEmpty(baseOuGuid))
            {
                throw new ArgumentNullException("baseOuGuid");
            }
            if (null == provider)
            {
                throw new ArgumentNullException("provider");
            }
            string bindingPath = string.Format(CultureInfo.InvariantCulture, AdSupportConstants.LdapPrefix + "<GUID={0}>", baseOuGuid);

            return new AdFarm(bindingPath, provider, serversGroupGuid);
        }

        /// <summary>
        /// A COMException while binding becomes InvalidBaseOu carrying the GUID path. Verification
        /// failures arrive already wrapped as AdSupportException, which is not a COMException, so
        /// they pass through as InvalidBaseOuStructure.
        /// </summary>
        private AdFarm(string bindingPath, AdProvider provider, string serversGroupGuid)
        {
            try
            {
                _mBaseOu = new DirectoryEntry(FullyQualifyBindingPath(bindingPath));
                _mBaseOu.RefreshCache();
                VerifyBaseOuStructure(serversGroupGuid);
            }
            catch (COMException e)
            {
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                Dispose();
                throw new AdSupportException(AdSupportError.InvalidBaseOu, bindingPath, e);
            }
            catch (AdSupportException)
            {
                // Closes the entries already bound before the failure is passed on.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Transforms the supplied (binding path) GUID formatted LDAP path into one that correctly represents where
        /// the entry is in the directory.
        /// </summary>
        /// <remarks>
        /// According to Microsoft (Knowledge Base article 250758):
        /// "When you are binding to an object, the GUID returns the object that has that GUID no matter where it is 
        /// placed in the tree. You should still supply a valid moniker, but you could use a bogus name and it will 
        /// still work. It ignores the name portion and searches the entire tree for an object with the specified GUID.
        /// IADs pADs;
        /// ADsOpenObject( "LDAP://<GUID=5f7793bb42821d11a7750000f80369c3>,IID_PPV_ARGS(&pADs))&pADs);
        /// This binding returns the object even if it has been renamed because it still has the same GUID... GUID 
        /// searches are significantly more efficient than other search methods because they use the global catalog."
        /// 
        /// However, the binding does not work with XenDesktop 4 and below.
        /// </remarks>
        private static string FullyQualifyBindingPath(string bindingPath)
        {
            using (DirectoryEntry e = new DirectoryEntry(bindingPath))
            {
                string dn = e.Properties[AdSupportConstants.DnProperty].Value.ToString().ToLowerInvariant();
                string[] dcs = dn.Split(new string[] {"dc="}, StringSplitOptions.None);
                StringBuilder domainFqdn = new StringBuilder();
                // Index 0 is the text before the first "dc=" and is skipped. A DN with no dc= part
                // gives an empty server name.
                for (int i = 1; i < dcs.Length; ++i)
                {
                    if (domainFqdn.Length != 0)
                    {
                        domainFqdn.Append(".");
                    }
                    domainFqdn.Append(dcs[i].TrimEnd(new char[]{','}));
                }
                return string.Format(CultureInfo.InvariantCulture, AdSupportConstants.LdapPrefix + "{0}/{1}", domainFqdn, dn);
            }
        }


        #region IDisposable
        
        /// <summary>
        /// IDisposable finalizer
        /// </summary>
        ~AdFarm()
        {
            // The finalizer path releases nothing. Directory entries are closed only through
            // Dispose(), which the constructor also calls when verification fails.
            Dispose(false);
        }

        /// <summary>
        /// IDisposable.Dispose method, which releases managed resoucres.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose pattern protected dispose method.
        /// </summary>
        /// <param name="disposing">
        ///  true method is called from the IDisposable.Dispose method,
        ///  false if from destructor.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Closes the servers group, then the container, then the base OU, each only while it
            // is still set, so a second call or a failed construction closes nothing twice.
            if (disposing)
            {
                _mServersGroup?.Close();
                _mServersGroup = null;
                _mServersContainer?.Close();
                _mServersContainer = null;
                _mBaseOu?.Close();
                _mBaseOu = null;
            }
        }


        #endregion

        #region Private methods

        /// <summary>
        /// Returns an empty list for null or empty input. Malformed XML makes XmlSerializer throw
        /// InvalidOperationException.
        /// </summary>
        private static IList<RegistrarEndpointInfo> StringToRegistrarEndpointInfoList(string endpointXml)
        {
            List<RegistrarEndpointInfo> endpointInfoList = new List<RegistrarEndpointInfo>();
            // Deserialize from ADSI format property
            if (!string.IsNullOrEmpty(endpointXml))
            {
                System.Xml.Serialization.XmlSerializer dataSerializer =
                    new System.Xml.Serialization.XmlSerializer(typeof(List<RegistrarEndpointInfo>));

                using (TextReader reader = new StringReader(endpointXml))
                {
                    endpointInfoList = (List<RegistrarEndpointInfo>)dataSerializer.Deserialize(reader);
                }
            }
            return endpointInfoList;
        }

        /// <summary>
        /// objectDn holds the last child name looked up, so the exception shows where verification
        /// stopped. Keyword failures therefore report that last name, not the Farm SCP.
        /// </summary>
        private void VerifyBaseOuStructure(string serversGroupGuid)
        {
            string objectDn = string.Empty;
            try
            {
                // Get the container holding the Servers group.
                if (null == _mServersContainer)
                {
                    objectDn = AdSupportConstants.RegistrationServicesCommonName;
                    _mServersContainer = _mBaseOu.Children.Find(objectDn);
                    _mServersContainer.RefreshCache();
                }
                // Get the group that contains the farm controllers.
                if (null == _mServersGroup)
                {
                    // A group GUID from the registry takes precedence over the default
                    // "CN=Controllers" child.
                    if (serversGroupGuid == null)
                    {
                        objectDn = AdSupportConstants.ServersGroupCommonName;
                        _mServersGroup = _mBaseOu.Children.Find(objectDn);
                    }
                    else
                    {
                        string groupGuidBindingPath = string.Format(CultureInfo.InvariantCulture, AdSupportConstants.LdapPrefix + "<GUID={0}>", serversGroupGuid);
                        _mServersGroup = new DirectoryEntry(groupGuidBindingPath);
                    }
                    _mServersGroup.RefreshCache();
                }

                // Verify the Keywords of the Farm SCP.
                using DirectoryEntry farmScp = _mBaseOu.Children.Find(AdSupportConstants.FarmScpCommonName);
                PropertyValueCollection keywords = farmScp.Properties["keywords"];
                // A missing Farm SCP child makes Find throw DirectoryServicesCOMException, which
                // is reported as InvalidBaseOuStructure.
                if (!keywords.Contains(AdSupportConstants.XenDesktopGuidKeyword))
                {
                    throw new AdSupportException(AdSupportError.InvalidBaseOuStructure, objectDn, null);
                }
                if (!keywords.Contains(AdSupportConstants.XenDesktopGuidKeyword))
                {
                    throw new AdSupportException(AdSupportError.InvalidBaseOuStructure, objectDn, null);
                }
                if (!keywords.Contains(AdSupportConstants.ObrotroVendorGuidKeyword))
                {
                    throw new AdSupportException(AdSupportError.InvalidBaseOuStructure, objectDn, null);
                }
                if (!keywords.Contains(AdSupportConstants.ObrotroVendorGuidKeyword))
                {
                    throw new AdSupportException(AdSupportError.InvalidBaseOuStructure, objectDn, null);
                }
                // The first keyword starting with "XDFarm:" supplies the farm name, and later ones
                // are ignored. Example: "XDFarm:Sales" gives "Sales".
                bool farmKeywordFound = false;
                for (int index = 0; index < keywords.Count; ++index)
                {
                    // Non-string values are skipped. StartsWith without a comparison argument uses
                    // the current culture.
                    string keyword = keywords[index] as string;
                    if (keyword != null && keyword.StartsWith(AdSupportConstants.FarmKeywordPrefix))
                    {
                        _mFarmFriendlyName = keyword.Substring(AdSupportConstants.FarmKeywordPrefix.Length);
                        farmKeywordFound = true;
                        break;
                    }
                }
                if (!farmKeywordFound)
                {
                    throw new AdSupportException(AdSupportError.InvalidBaseOuStructure, objectDn, null);
                }
            }
            catch (DirectoryServicesCOMException e)
            {
	            FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                throw new AdSupportException(AdSupportError.InvalidBaseOuStructure, objectDn, e);
            }
        }

        #endregion Private methods
    } //AdFarm class
} //Obrotro.Cds.ADSupport namespace
