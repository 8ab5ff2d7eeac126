namespace AppTunnel.WfpControl
{
    /// <summary>
    /// Mirrors the fields of CommittedWfpFilterInfo that Verify compares against a committed
    /// filter.
    /// </summary>
    internal sealed record WfpFilterDefinition(
        string Name,
        Guid FilterKey,
        Guid LayerKey,
        uint ActionType,
        Guid CalloutKey,
        uint Flags,
        Guid ApplicationConditionKey);

    /// <summary>
    /// The four per-application TCP filters: connect redirect and redirected authorization, IPv4 and IPv6.
    /// Their fixed filter keys are the bases from which WfpAppFilterKeys derives each application's keys.
    /// </summary>
    internal static class WfpFilterDefinitions
    {
        /// <summary>
        /// Two layer pairs per address family. Verify expects four committed filters for each
        /// APP_ID.
        /// </summary>
        public static IReadOnlyList<WfpFilterDefinition> TcpTemplates { get; } =
        [
            Tcp("AppTunnel TCP connect redirect IPv4", AppTunnelWfpGuids.FilterConnectRedirectV4, WfpNative.LayerConnectRedirectV4, AppTunnelWfpGuids.ConnectRedirectV4),
            Tcp("AppTunnel TCP connect redirect IPv6", AppTunnelWfpGuids.FilterConnectRedirectV6, WfpNative.LayerConnectRedirectV6, AppTunnelWfpGuids.ConnectRedirectV6),
            Tcp("AppTunnel redirected authorization IPv4", AppTunnelWfpGuids.FilterAuthConnectV4, WfpNative.LayerAuthConnectV4, AppTunnelWfpGuids.AuthConnectV4),
            Tcp("AppTunnel redirected authorization IPv6", AppTunnelWfpGuids.FilterAuthConnectV6, WfpNative.LayerAuthConnectV6, AppTunnelWfpGuids.AuthConnectV6)
        ];

        /// <summary>
        /// Only name, filter key, layer and callout vary. Every template is callout-terminating,
        /// has no flags and matches on FWPM_CONDITION_ALE_APP_ID.
        /// </summary>
        private static WfpFilterDefinition Tcp(string name, Guid filterKey, Guid layerKey, Guid calloutKey) =>
            new(name, filterKey, layerKey, WfpNative.ActionCalloutTerminating, calloutKey, Flags: 0, WfpNative.ConditionAleAppId);
    }
}
