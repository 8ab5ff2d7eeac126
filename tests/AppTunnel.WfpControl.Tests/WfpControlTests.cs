using System.Runtime.InteropServices;

namespace AppTunnel.WfpControl.Tests;

public sealed class WfpControlTests
{
    private const string ChromeId = @"\device\harddiskvolume3\program files\google\chrome\application\chrome.exe";
    private const string TelegramId = @"\device\harddiskvolume3\users\u\appdata\roaming\telegram desktop\telegram.exe";

    [Fact]
    public void DerivedFilterKeysAreStableAndDistinctPerApplicationAndTemplate()
    {
        Guid chrome = WfpAppFilterKeys.Derive(AppTunnelWfpGuids.FilterConnectRedirectV4, ChromeId);

        // Derivation ignores case and surrounding whitespace, so the same path spelled differently
        // yields the same key.
        Assert.Equal(chrome, WfpAppFilterKeys.Derive(AppTunnelWfpGuids.FilterConnectRedirectV4, " " + ChromeId.ToUpperInvariant() + " "));
        Assert.NotEqual(chrome, WfpAppFilterKeys.Derive(AppTunnelWfpGuids.FilterConnectRedirectV4, TelegramId));
        // The template is part of the derivation, so the V4 and V6 keys differ for the same
        // application.
        Assert.NotEqual(chrome, WfpAppFilterKeys.Derive(AppTunnelWfpGuids.FilterConnectRedirectV6, ChromeId));
        Assert.NotEqual(AppTunnelWfpGuids.FilterConnectRedirectV4, chrome);
        // A whitespace-only application id is refused.
        Assert.Throws<ArgumentException>(() => WfpAppFilterKeys.Derive(AppTunnelWfpGuids.FilterConnectRedirectV4, " "));
    }

    [Fact]
    public void ApplicationGetsTheFourTcpTemplatesWithDerivedKeysAndLeafName()
    {
        // Definitions are compared by index, so their order is part of the contract.
        var definitions = WfpAppFilterKeys.CreateDefinitionsForApplication(ChromeId);

        (Guid BaseFilter, string Layer, Guid Callout)[] expected =
        [
            (AppTunnelWfpGuids.FilterConnectRedirectV4, "c6e63c8c-b784-4562-aa7d-0a67cfcaf9a3", AppTunnelWfpGuids.ConnectRedirectV4),
            (AppTunnelWfpGuids.FilterConnectRedirectV6, "587e54a7-8046-42ba-a0aa-b716250fc7fd", AppTunnelWfpGuids.ConnectRedirectV6),
            (AppTunnelWfpGuids.FilterAuthConnectV4, "c38d57d1-05a7-4c33-904f-7fbceee60e82", AppTunnelWfpGuids.AuthConnectV4),
            (AppTunnelWfpGuids.FilterAuthConnectV6, "4a72393b-319f-44bc-84c3-ba54dcb3b6b4", AppTunnelWfpGuids.AuthConnectV6),
        ];
        Assert.Equal(expected.Length, definitions.Count);
        for (int index = 0; index < expected.Length; index++)
        {
            var definition = definitions[index];
            Assert.Equal(WfpAppFilterKeys.Derive(expected[index].BaseFilter, ChromeId), definition.FilterKey);
            Assert.Equal(Guid.Parse(expected[index].Layer), definition.LayerKey);
            Assert.Equal(expected[index].Callout, definition.CalloutKey);
            Assert.Equal(Guid.Parse("d78e1e87-8644-4ea5-9437-d809ecefc971"), definition.ApplicationConditionKey);
            Assert.Equal(0x5003u, definition.ActionType);
            // The name ends with the leaf file name in brackets, taken from the id as given.
            Assert.EndsWith(" [chrome.exe]", definition.Name);
        }

        string longLeaf = new('a', 80);
        // Leaf names are cut to 64 characters: an 80-character leaf keeps only its first 64.
        Assert.EndsWith(" [" + longLeaf[..64] + "]", WfpAppFilterKeys.CreateDefinitionsForApplication(@"\device\x\" + longLeaf)[0].Name);
    }

    [Fact]
    public void VerifyAcceptsOnlyTheExactApplicationTcpFilterSet()
    {
        string[] applications = [ChromeId, TelegramId];
        // Committed filters carry upper-cased ids while Verify gets the original ids, so ids must
        // be compared without regard to case.
        var committed = applications.SelectMany(id => Committed(id.ToUpperInvariant())).ToList();

        WfpCommittedFilterInspector.Verify(committed, applications);

        // Each of the following must fail: a missing filter, filters for an application not
        // requested, protocol 17 instead of TCP, a filter bound to another application, and a
        // duplicate.
        Assert.Throws<InvalidOperationException>(() => WfpCommittedFilterInspector.Verify(committed.Skip(1).ToList(), applications));
        Assert.Throws<InvalidOperationException>(() => WfpCommittedFilterInspector.Verify(committed, [ChromeId]));
        Assert.Throws<InvalidOperationException>(() => WfpCommittedFilterInspector.Verify(
            [committed[0] with { IpProtocol = 17 }, .. committed.Skip(1)], applications));
        Assert.Throws<InvalidOperationException>(() => WfpCommittedFilterInspector.Verify(
            [committed[0] with { ApplicationId = TelegramId }, .. committed.Skip(1)], applications));
        Assert.Throws<InvalidOperationException>(() => WfpCommittedFilterInspector.Verify([.. committed, committed[0]], applications));
    }

    [Fact]
    public void InteropStructuresMatchTheWindowsX64HeaderLayouts()
    {
        // The expected sizes and offsets are those of a 64-bit process; pointer-sized fields make
        // them differ elsewhere.
        Assert.Equal(16, Marshal.SizeOf<WfpNative.FwpByteBlob>());
        Assert.Equal(16, Marshal.SizeOf<WfpNative.FwpValue0>());
        Assert.Equal(72, Marshal.SizeOf<WfpNative.FwpmSession0>());
        Assert.Equal(64, Marshal.SizeOf<WfpNative.FwpmProvider0>());
        Assert.Equal(72, Marshal.SizeOf<WfpNative.FwpmSublayer0>());
        Assert.Equal(64, (int)Marshal.OffsetOf<WfpNative.FwpmSublayer0>(nameof(WfpNative.FwpmSublayer0.Weight)));
        Assert.Equal(88, Marshal.SizeOf<WfpNative.FwpmCallout0>());
        Assert.Equal(40, Marshal.SizeOf<WfpNative.FwpmFilterCondition0>());
        Assert.Equal(24, (int)Marshal.OffsetOf<WfpNative.FwpmFilterCondition0>(nameof(WfpNative.FwpmFilterCondition0.ConditionValue)));
        Assert.Equal(200, Marshal.SizeOf<WfpNative.FwpmFilter0>());
        Assert.Equal(120, (int)Marshal.OffsetOf<WfpNative.FwpmFilter0>(nameof(WfpNative.FwpmFilter0.Conditions)));
        Assert.Equal(128, (int)Marshal.OffsetOf<WfpNative.FwpmFilter0>(nameof(WfpNative.FwpmFilter0.Action)));
        Assert.Equal(152, (int)Marshal.OffsetOf<WfpNative.FwpmFilter0>(nameof(WfpNative.FwpmFilter0.Context)));
        Assert.Equal(184, (int)Marshal.OffsetOf<WfpNative.FwpmFilter0>(nameof(WfpNative.FwpmFilter0.EffectiveWeight)));
    }

    /// <summary>
    /// Protocol 6 is TCP, the only protocol Verify accepts.
    /// </summary>
    private static IEnumerable<CommittedWfpFilterInfo> Committed(string applicationId) =>
        WfpAppFilterKeys.CreateDefinitionsForApplication(applicationId).Select(definition => new CommittedWfpFilterInfo(
            definition.FilterKey, AppTunnelWfpGuids.Provider, AppTunnelWfpGuids.Sublayer, definition.LayerKey, definition.ActionType,
            definition.CalloutKey, definition.Flags, definition.ApplicationConditionKey, applicationId, 6, 2));
}
