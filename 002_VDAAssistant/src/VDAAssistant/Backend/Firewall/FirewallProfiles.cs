/*
 * All equals int.MaxValue, so every non-sign bit is set.
 */
namespace VDAAssistant.Backend.Firewall
{
    internal enum FirewallProfiles
    {
        Domain = 1,
        All = 2147483647
    }
}
