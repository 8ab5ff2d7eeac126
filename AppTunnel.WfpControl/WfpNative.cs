using System.Runtime.InteropServices;

namespace AppTunnel.WfpControl
{
    /// <summary>
    /// fwpuclnt.dll user-mode WFP management API, laid out as fwptypes.h / fwpmtypes.h define it.
    /// </summary>
    internal static class WfpNative
    {
        private const string FwpuclntDll = "fwpuclnt.dll";

        /// <summary>
        /// ERROR_SUCCESS; Check turns any other value into a WfpException.
        /// </summary>
        public const uint Success = 0;
        /// <summary>
        /// Objects added in a dynamic session are removed by the engine when that session closes.
        /// </summary>
        public const uint SessionDynamic = 0x00000001; // FWPM_SESSION_FLAG_DYNAMIC
        public const uint FwpMatchEqual = 0; // FWP_MATCH_EQUAL
        public const uint ActionCalloutTerminating = 0x00005003; // FWP_ACTION_CALLOUT_TERMINATING

        public static readonly Guid LayerConnectRedirectV4 = new("c6e63c8c-b784-4562-aa7d-0a67cfcaf9a3"); // FWPM_LAYER_ALE_CONNECT_REDIRECT_V4
        public static readonly Guid LayerConnectRedirectV6 = new("587e54a7-8046-42ba-a0aa-b716250fc7fd"); // FWPM_LAYER_ALE_CONNECT_REDIRECT_V6
        public static readonly Guid LayerAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82"); // FWPM_LAYER_ALE_AUTH_CONNECT_V4
        public static readonly Guid LayerAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"); // FWPM_LAYER_ALE_AUTH_CONNECT_V6
        public static readonly Guid ConditionIpProtocol = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7"); // FWPM_CONDITION_IP_PROTOCOL
        public static readonly Guid ConditionAleAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971"); // FWPM_CONDITION_ALE_APP_ID

        /// <summary>
        /// Only the FWP_DATA_TYPE values this code reads. Other values remain as raw numbers when
        /// cast.
        /// </summary>
        public enum FwpDataType : uint
        {
            Empty = 0,
            UInt8 = 1,
            ByteBlob = 12
        }

        /// <summary>
        /// Sequential layout follows C alignment. On x64, Data sits at offset 8 after padding
        /// behind Size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FwpByteBlob
        {
            public uint Size;
            public IntPtr Data;
        }

        /// <summary>The anonymous union of FWP_VALUE0 / FWP_CONDITION_VALUE0 (pointer sized).</summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FwpValueUnion
        {
            [FieldOffset(0)] public byte UInt8;
            [FieldOffset(0)] public ushort UInt16;
            [FieldOffset(0)] public uint UInt32;
            [FieldOffset(0)] public IntPtr Pointer;
        }

        /// <summary>FWP_VALUE0; FWP_CONDITION_VALUE0 has the same layout.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FwpValue0
        {
            public FwpDataType Type;
            public FwpValueUnion Value;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmDisplayData0
        {
            public IntPtr Name;
            public IntPtr Description;
        }

        /// <summary>
        /// Field order and sizes must match FWPM_SESSION0. The inspector passes a zeroed instance:
        /// no flags, no display data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmSession0
        {
            public Guid SessionKey;
            public FwpmDisplayData0 DisplayData;
            public uint Flags;
            public uint TransactionWaitTimeoutMilliseconds;
            public uint ProcessId;
            public IntPtr Sid;
            public IntPtr Username;
            /// <summary>
            /// Win32 BOOL is a 4-byte int, hence int rather than C# bool.
            /// </summary>
            public int KernelMode;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmProvider0
        {
            public Guid ProviderKey;
            public FwpmDisplayData0 DisplayData;
            public uint Flags;
            public FwpByteBlob ProviderData;
            public IntPtr ServiceName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmSublayer0
        {
            public Guid SublayerKey;
            public FwpmDisplayData0 DisplayData;
            public uint Flags;
            public IntPtr ProviderKey;
            public FwpByteBlob ProviderData;
            /// <summary>
            /// UINT16 in the native struct. A wider type would change the struct size.
            /// </summary>
            public ushort Weight;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmCallout0
        {
            public Guid CalloutKey;
            public FwpmDisplayData0 DisplayData;
            public uint Flags;
            public IntPtr ProviderKey;
            public FwpByteBlob ProviderData;
            public Guid ApplicableLayer;
            public uint CalloutId;
        }

        /// <summary>
        /// FWPM_FILTER_CONDITION0. Read steps through the conditions array using Marshal.SizeOf of
        /// this struct, so its size must equal the native one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmFilterCondition0
        {
            public Guid FieldKey;
            public uint MatchType;
            public FwpValue0 ConditionValue;
        }

        /// <summary>FWPM_ACTION0; the union holds filterType or calloutKey.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmAction0
        {
            public uint Type;
            public Guid CalloutKey;
        }

        /// <summary>The rawContext / providerContextKey union of FWPM_FILTER0 (16 bytes, 8-aligned).</summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct FwpmFilterContext
        {
            [FieldOffset(0)] public ulong RawContext;
            [FieldOffset(0)] public Guid ProviderContextKey;
        }

        /// <summary>
        /// PtrToStructure reads by offset. A missing or resized field here shifts every later
        /// field, including ConditionCount, Conditions and Action.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FwpmFilter0
        {
            public Guid FilterKey;
            public FwpmDisplayData0 DisplayData;
            public uint Flags;
            public IntPtr ProviderKey;
            public FwpByteBlob ProviderData;
            public Guid LayerKey;
            public Guid SublayerKey;
            public FwpValue0 Weight;
            public uint ConditionCount;
            public IntPtr Conditions;
            public FwpmAction0 Action;
            public FwpmFilterContext Context;
            /// <summary>
            /// Kept only to hold layout up to FilterId and EffectiveWeight.
            /// </summary>
            public IntPtr Reserved;
            public ulong FilterId;
            public FwpValue0 EffectiveWeight;
        }

        /// <summary>
        /// serverName is marshalled as a wide string; null opens the local engine.
        /// </summary>
        [DllImport(FwpuclntDll, CharSet = CharSet.Unicode)]
        public static extern uint FwpmEngineOpen0(string? serverName, uint authnService, IntPtr authIdentity, ref FwpmSession0 session, out IntPtr engineHandle);

        /// <summary>
        /// Status from this call and FwpmFilterDestroyEnumHandle0 is not checked by the inspector's
        /// finally blocks.
        /// </summary>
        [DllImport(FwpuclntDll)]
        public static extern uint FwpmEngineClose0(IntPtr engineHandle);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmProviderAdd0(IntPtr engineHandle, ref FwpmProvider0 provider, IntPtr securityDescriptor);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmProviderDeleteByKey0(IntPtr engineHandle, ref Guid key);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FwpmSublayer0 subLayer, IntPtr securityDescriptor);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmSubLayerDeleteByKey0(IntPtr engineHandle, ref Guid key);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmCalloutAdd0(IntPtr engineHandle, ref FwpmCallout0 callout, IntPtr securityDescriptor, out uint id);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmCalloutDeleteByKey0(IntPtr engineHandle, ref Guid key);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref FwpmFilter0 filter, IntPtr securityDescriptor, out ulong id);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmFilterDeleteByKey0(IntPtr engineHandle, ref Guid key);

        /// <summary>enumTemplate is an optional FWPM_FILTER_ENUM_TEMPLATE0*; IntPtr.Zero enumerates every filter.</summary>
        [DllImport(FwpuclntDll)]
        public static extern uint FwpmFilterCreateEnumHandle0(IntPtr engineHandle, IntPtr enumTemplate, out IntPtr enumHandle);

        /// <summary>entries receives an FWPM_FILTER0** array of numEntriesReturned pointers, freed with FwpmFreeMemory0.</summary>
        [DllImport(FwpuclntDll)]
        public static extern uint FwpmFilterEnum0(IntPtr engineHandle, IntPtr enumHandle, uint numEntriesRequested, out IntPtr entries, out uint numEntriesReturned);

        [DllImport(FwpuclntDll)]
        public static extern uint FwpmFilterDestroyEnumHandle0(IntPtr engineHandle, IntPtr enumHandle);

        /// <summary>
        /// appId receives an engine-allocated FWP_BYTE_BLOB* that must be released with
        /// FwpmFreeMemory0.
        /// </summary>
        [DllImport(FwpuclntDll, CharSet = CharSet.Unicode)]
        public static extern uint FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);

        /// <summary>
        /// Takes the address of the pointer, hence ref.
        /// </summary>
        [DllImport(FwpuclntDll)]
        public static extern void FwpmFreeMemory0(ref IntPtr pointer);
    }
}
