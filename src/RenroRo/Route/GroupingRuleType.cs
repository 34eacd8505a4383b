using RenroRo.Network;

namespace RenroRo.Route
{
    public enum GroupingRuleType
    {
        /// <summary>
        /// Allow is 0, so an unset GroupingRuleType defaults to Allow.
        /// </summary>
        Allow = 0,
        Deny = 1,
        /// <summary>
        /// Sharing is allowed and the slot rules (RouteCandidate.MatchMode) are not applied.
        /// </summary>
        NoGroup = 2
    }
}
