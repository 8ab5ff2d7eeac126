/*
 * Reads committed WFP filters and checks them against what DynamicWfpSession should have
 * installed. EnumerateAppTunnelFilters opens its own engine handle, pages through every filter,
 * and keeps those whose provider or sublayer is AppTunnel's. Each one is copied into a
 * CommittedWfpFilterInfo before the engine memory is freed. Verify rebuilds the expected keys from
 * APP_IDs with WfpAppFilterKeys and requires an exact match. DynamicWfpSession.CleanupKnownObjects
 * takes its list of filter keys to delete from the enumeration.
 */
using System.Runtime.InteropServices;

namespace AppTunnel.WfpControl
{
    /// <summary>
    /// Managed snapshot of one filter whose fields are all copied values, so it stays valid after
    /// the native buffer is freed. ApplicationId is empty and IpProtocol is 0 when the filter lacks
    /// those conditions.
    /// </summary>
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

    /// <summary>
    /// Reads the committed filters of the AppTunnel provider/sublayer from the filter engine.
    /// </summary>
    public static class WfpCommittedFilterInspector
    {
        private const int RpcAuthenticationWinNt = 10;
        /// <summary>
        /// Filters requested per FwpmFilterEnum0 call; a page shorter than this ends the loop.
        /// </summary>
        private const uint EnumPageSize = 256;
        private const byte TcpProtocol = 6;

        public static IReadOnlyList<CommittedWfpFilterInfo> EnumerateAppTunnelFilters()
        {
            var session = new WfpNative.FwpmSession0();
            Check(WfpNative.FwpmEngineOpen0(null, RpcAuthenticationWinNt, IntPtr.Zero, ref session, out IntPtr engine), "FwpmEngineOpen0");
            try
            {
                // A null template enumerates every filter in the engine; the provider and sublayer
                // test below narrows the result.
                Check(WfpNative.FwpmFilterCreateEnumHandle0(engine, IntPtr.Zero, out IntPtr enumHandle), "FwpmFilterCreateEnumHandle0");
                try
                {
                    var filters = new List<CommittedWfpFilterInfo>();
                    uint returned;
                    do
                    {
                        Check(WfpNative.FwpmFilterEnum0(engine, enumHandle, EnumPageSize, out IntPtr entries, out returned), "FwpmFilterEnum0");
                        try
                        {
                            for (int index = 0; index < returned; index++)
                            {
                                // entries is an array of pointers to filter structures. Each
                                // pointer is read at index × pointer size, then the structure it
                                // points to is copied.
                                var filter = Marshal.PtrToStructure<WfpNative.FwpmFilter0>(Marshal.ReadIntPtr(entries, index * IntPtr.Size));
                                CommittedWfpFilterInfo info = Read(filter);
                                // A filter matching either key is kept, so one added under the
                                // AppTunnel sublayer by another provider is returned too.
                                if (info.ProviderKey == AppTunnelWfpGuids.Provider || info.SublayerKey == AppTunnelWfpGuids.Sublayer)
                                {
                                    filters.Add(info);
                                }
                            }
                        }
                        finally
                        {
                            if (entries != IntPtr.Zero)
                            {
                                // The page is freed only after Read has copied its filters,
                                // including the APP_ID text, so nothing kept refers to engine
                                // memory.
                                WfpNative.FwpmFreeMemory0(ref entries);
                            }
                        }
                    }
                    while (returned == EnumPageSize);
                    return filters;
                }
                finally
                {
                    // The enum handle is destroyed before the engine is closed; the statuses of
                    // both calls are ignored.
                    WfpNative.FwpmFilterDestroyEnumHandle0(engine, enumHandle);
                }
            }
            finally
            {
                WfpNative.FwpmEngineClose0(engine);
            }
        }

        /// <summary>
        /// Returns the filters only if Verify passes; otherwise its InvalidOperationException
        /// propagates to the caller.
        /// </summary>
        public static IReadOnlyList<CommittedWfpFilterInfo> EnumerateAndVerifyApplications(IReadOnlyList<string> expectedApplicationIds)
        {
            ArgumentNullException.ThrowIfNull(expectedApplicationIds);
            IReadOnlyList<CommittedWfpFilterInfo> filters = EnumerateAppTunnelFilters();
            Verify(filters, expectedApplicationIds);
            return filters;
        }

        /// <summary>The committed filters must be exactly the four TCP templates of each expected APP_ID.</summary>
        internal static void Verify(IReadOnlyList<CommittedWfpFilterInfo> filters, IReadOnlyList<string> expectedApplicationIds)
        {
            // Maps each derived key to its APP_ID and template. A repeated APP_ID overwrites its
            // own entries, so duplicates in the expected list do not raise the expected count.
            var expected = new Dictionary<Guid, (string ApplicationId, WfpFilterDefinition Definition)>();
            foreach (string applicationId in expectedApplicationIds)
            {
                foreach (WfpFilterDefinition definition in WfpAppFilterKeys.CreateDefinitionsForApplication(applicationId))
                {
                    expected[definition.FilterKey] = (applicationId, definition);
                }
            }

            var seen = new HashSet<Guid>();
            foreach (CommittedWfpFilterInfo filter in filters)
            {
                // Each committed filter needs an unseen, expected key, and its APP_ID
                // (case-insensitive), protocol, layer and callout must match. Flags, action type
                // and provider are not compared.
                if (!seen.Add(filter.FilterKey) ||
                    !expected.TryGetValue(filter.FilterKey, out var entry) ||
                    !string.Equals(filter.ApplicationId, entry.ApplicationId, StringComparison.OrdinalIgnoreCase) ||
                    filter.IpProtocol != TcpProtocol ||
                    filter.LayerKey != entry.Definition.LayerKey ||
                    filter.CalloutKey != entry.Definition.CalloutKey)
                {
                    throw new InvalidOperationException("A committed AppTunnel WFP filter is not in the expected APP_ID/TCP set.");
                }
            }
            // Since every seen key was expected, equal counts mean none is missing; for example,
            // two APP_IDs with T templates each need exactly 2 × T filters.
            if (seen.Count != expected.Count)
            {
                throw new InvalidOperationException($"Expected {expected.Count} committed AppTunnel WFP filters, found {seen.Count}.");
            }
        }

        /// <summary>
        /// Takes the last byte-blob condition with a non-null pointer as the application condition,
        /// whatever its field key. The IP protocol comes from a UInt8 condition on
        /// ConditionIpProtocol. When missing, these stay Guid.Empty, "" and 0.
        /// </summary>
        private static CommittedWfpFilterInfo Read(WfpNative.FwpmFilter0 filter)
        {
            Guid applicationConditionKey = Guid.Empty;
            string applicationId = string.Empty;
            byte ipProtocol = 0;
            int conditionSize = Marshal.SizeOf<WfpNative.FwpmFilterCondition0>();
            for (int index = 0; index < filter.ConditionCount; index++)
            {
                var condition = Marshal.PtrToStructure<WfpNative.FwpmFilterCondition0>(filter.Conditions + index * conditionSize);
                if (condition.ConditionValue.Type == WfpNative.FwpDataType.ByteBlob && condition.ConditionValue.Value.Pointer != IntPtr.Zero)
                {
                    applicationConditionKey = condition.FieldKey;
                    applicationId = DynamicWfpSession.ReadAppId(condition.ConditionValue.Value.Pointer);
                }
                else if (condition.FieldKey == WfpNative.ConditionIpProtocol && condition.ConditionValue.Type == WfpNative.FwpDataType.UInt8)
                {
                    ipProtocol = condition.ConditionValue.Value.UInt8;
                }
            }

            return new CommittedWfpFilterInfo(
                filter.FilterKey,
                filter.ProviderKey == IntPtr.Zero ? Guid.Empty : Marshal.PtrToStructure<Guid>(filter.ProviderKey),
                filter.SublayerKey,
                filter.LayerKey,
                filter.Action.Type,
                filter.Action.CalloutKey,
                filter.Flags,
                applicationConditionKey,
                applicationId,
                ipProtocol,
                filter.ConditionCount);
        }

        private static void Check(uint status, string operation)
        {
            if (status != WfpNative.Success)
            {
                throw new WfpException(operation, status);
            }
        }
    }
}
