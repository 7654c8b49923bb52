namespace VDAAssistant.Backend.Firewall
{
    /// <summary>
    /// Firewall Status type
    /// </summary>
    internal enum RegFirewallStatus
    {
        /// <summary>
        /// Not defined state
        /// </summary>
        NotDefined = -1,
        /// <summary>
        /// Firewall is disabled state
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// Firewall is enabled
        /// </summary>
        Enabled = 1
    }
}
