namespace AppTunnel.WfpControl
{
    public sealed record CommittedWfpFilterInfo(
        Guid FilterKey,
        Guid ProviderKey,
        Guid SublayerKey,
        Guid LayerKey,
        uint ActionType,
        Guid CalloutKey,
        uint Flags,
        Guid ApplicationConditionKey,
        string ApplicationId,
        byte IpProtocol,
        uint ConditionCount);
}
