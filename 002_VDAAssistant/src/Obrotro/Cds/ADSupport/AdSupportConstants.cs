/*
 * Holds the LDAP prefix, attribute names, relative names, keyword values and registry location
 * that AdFarm and AdProvider use. Relative names such as the farm SCP and controllers group are
 * passed to Children.Find under the base OU. The keyword values are matched against the keywords
 * attribute of service connection points, both when the base OU is verified and when controllers
 * are searched.
 */
namespace Obrotro.Cds.ADSupport
{
    public class AdSupportConstants
    {
        #region Constants
        /// <summary>
        /// Joined with "&lt;GUID={0}&gt;" to bind an object by GUID, or with "{host}/{dn}" when
        /// FullyQualifyBindingPath rebuilds a path.
        /// </summary>
        internal const string LdapPrefix = "LDAP://";
        internal const string OrganizationalUnitSchemaClassName = "organizationalUnit";
        internal const string FarmScpCommonName = "CN=Farm SCP";
        internal const string ScpSchemaClassName = "serviceConnectionPoint";
        internal const string ServersGroupCommonName = "CN=Controllers";
        internal const string GroupSchemaClassName = "group";
        internal const string RegistrationServicesCommonName = "CN=RegistrationServices";
        internal const string ContainerSchemaClassName = "container";
        internal const string SamAccountName = "sAMAccountName";
        internal const string DnsHostName = "dNSHostName";
        internal const string ServicePrincipalName = "servicePrincipalName";
        internal const string SidProperty = "objectSid";
        internal const string GroupType = "groupType";
        internal const string OuPropertyName = "ou";
        internal const string XenDesktopGuidKeyword = "54AFB4D3-4736-881E-421C4DA1EAAC";
        internal const string XenDesktopKeyword = "XenDesktop";
        /// <summary>
        /// A farm SCP keyword "XDFarm:Sales" gives the friendly name "Sales", and FindControllers
        /// then filters on that same full keyword.
        /// </summary>
        internal const string FarmKeywordPrefix = "XDFarm:";
        internal const string ObrotroVendorGuidKeyword = "CC071D3E-773B-A7C1-BC8979313FAE";
        internal const string ObrotroKeyword = "Obrotro Systems Inc";
        internal const string DesktopServerGuidKeyword = "0A1988B8-9B6F-4CA0-BBA4-6C7BD4D020B4";
        internal const string ControllersGroupName = "Controllers";
        internal const string ServersContainerName = "RegistrationServices";
        internal const string ControllerScpClassName = "DDCRegistrar";
        /// <summary>
        /// FullyQualifyBindingPath lowercases this value and joins its dc= parts with dots:
        /// "cn=x,dc=a,dc=b" gives the host "a.b".
        /// </summary>
        internal const string DnProperty = "distinguishedName";
        internal const string ServersGroupGuidValue = "ControllersGroupGuid";
        /// <summary>
        /// Read under HKEY_LOCAL_MACHINE with the value name ServersGroupGuidValue.
        /// </summary>
        internal const string ServersGroupKeyPath = "Software\\Obrotro\\ADConfig";
        internal const int ObjectAlreadyExists = unchecked((int)0x80071392);
        internal const int GlobalSecurityGroupType = unchecked((int)0x80000002);
        internal const int GlobalGroupType = 0x00000002;
        internal const int LocalGroupType = 0x00000004;
        internal const int LocalSecurityGroupType = unchecked((int)0x80000004);
        internal const int SecurityEnabled = unchecked((int)0x80000000);
        /// <summary> 0x8007054B (Found Host name but was not in Ldap) </summary>
        public const int DomainNotExistOrCannotBeContacted = unchecked((int)0x8007054B);
        #endregion
    }
}
