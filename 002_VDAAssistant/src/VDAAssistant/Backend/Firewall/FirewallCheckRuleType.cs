/*
 * Direction and action pairs, with explicit int values from 0 to 3.
 */
namespace VDAAssistant.Backend.Firewall
{
    internal enum FirewallCheckRuleType : int
    {
        InboundAllow = 0,
        InboundBlock = 1,
        OutboundAllow = 2,
        OutboundBlock = 3
    }
}
