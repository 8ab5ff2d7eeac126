/*
 * Installs and removes AppTunnel's WFP objects: one provider, one sublayer, four callouts and, for
 * each selected executable, TCP filters keyed by its APP_ID. Open starts a dynamic engine session.
 * ConfigureSelectedApplications may then succeed once: it resolves each path to an APP_ID blob,
 * deletes stale objects with the same keys, and adds provider, sublayer, callouts and filters in
 * one transaction that either commits whole or is aborted. The static CleanupKnownObjects opens
 * its own engine, takes filter keys from WfpCommittedFilterInspector and deletes all known objects
 * in one transaction. Unexpected native statuses surface as WfpException through Check or Delete.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AppTunnel.WfpControl
{
    public sealed class DynamicWfpSession : IDisposable
    {
        /// <summary>
        /// Shared signature of the FwpmXxxDeleteByKey0 imports, so Delete can remove filters,
        /// callouts, sublayers and providers through one code path.
        /// </summary>
        private delegate uint DeleteByKey(IntPtr engineHandle, ref Guid key);

        private const int RpcAuthenticationWinNt = 10;
        /// <summary>
        /// Per-kind "not found" statuses. Delete treats the matching one as the object already
        /// being gone rather than as an error.
        /// </summary>
        private const uint CalloutNotFound = 0x80320001;
        private const uint FilterNotFound = 0x80320003;
        private const uint ProviderNotFound = 0x80320005;
        private const uint SublayerNotFound = 0x80320007;

        // Fixed filter identifiers from earlier builds, retained so cleanup still removes them.
        private static IEnumerable<Guid> LegacyFixedFilterKeys { get; } =
        [
            AppTunnelWfpGuids.FilterAuthConnectV6,
            AppTunnelWfpGuids.FilterAuthConnectV4,
            AppTunnelWfpGuids.FilterConnectRedirectV6,
            AppTunnelWfpGuids.FilterConnectRedirectV4
        ];

        /// <summary>
        /// Zero once Dispose has run. ConfigureSelectedApplications checks it to throw
        /// ObjectDisposedException.
        /// </summary>
        private IntPtr _engineHandle;
        /// <summary>
        /// Set only after a successful commit. A failed configuration leaves the session open to
        /// another attempt, while a successful one blocks any second call.
        /// </summary>
        private bool _configured;

        private DynamicWfpSession(IntPtr engineHandle) => _engineHandle = engineHandle;

        /// <summary>
        /// Opens an engine session flagged SessionDynamic, with a fresh random session key and this
        /// process's id. Transactions on it wait up to 5000 ms before timing out.
        /// </summary>
        public static DynamicWfpSession Open()
        {
            // The display strings only need to live through the FwpmEngineOpen0 call; the scope
            // frees them when Open returns.
            using var allocations = new NativeAllocationScope();
            var session = new WfpNative.FwpmSession0
            {
                SessionKey = Guid.NewGuid(),
                DisplayData = Display(allocations, "AppTunnel PHASE 3.6 dynamic session", "Non-persistent selected-application TCP session"),
                Flags = WfpNative.SessionDynamic,
                TransactionWaitTimeoutMilliseconds = 5000,
                ProcessId = (uint)Environment.ProcessId
            };
            // The returned handle belongs to the new instance and is closed by Dispose.
            Check(WfpNative.FwpmEngineOpen0(null, RpcAuthenticationWinNt, IntPtr.Zero, ref session, out var engine), "FwpmEngineOpen0");
            return new DynamicWfpSession(engine);
        }

        /// <summary>
        /// Wraps the path in a one-element list and returns the single APP_ID text resolved for it.
        /// </summary>
        public string ConfigureSelectedApplication(string executablePath) =>
            ConfigureSelectedApplications([executablePath])[0];

        /// <summary>
        /// Returns the distinct APP_ID texts in the order their paths first appeared. A path whose
        /// APP_ID equals an earlier one case-insensitively is dropped, so ["C:\\App.exe",
        /// "c:\\app.exe"] yields one entry and one set of filters.
        /// </summary>
        public IReadOnlyList<string> ConfigureSelectedApplications(IReadOnlyList<string> executablePaths)
        {
            ObjectDisposedException.ThrowIf(_engineHandle == IntPtr.Zero, this);
            if (_configured)
            {
                throw new InvalidOperationException("This WFP session is already configured.");
            }
            ArgumentNullException.ThrowIfNull(executablePaths);
            if (executablePaths.Count == 0)
            {
                throw new ArgumentException("At least one selected executable is required.", nameof(executablePaths));
            }

            // Each entry owns the native APP_ID blob from FwpmGetAppIdFromFileName0. The finally
            // block frees every blob recorded here, whether the method returns or throws.
            var applications = new List<(string Path, IntPtr Blob, string ApplicationId)>(executablePaths.Count);
            bool transactionOpen = false;
            try
            {
                var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string requestedPath in executablePaths)
                {
                    // Relative paths are resolved against the current directory before the
                    // existence check and the APP_ID lookup.
                    string fullPath = Path.GetFullPath(requestedPath);
                    if (!File.Exists(fullPath))
                    {
                        throw new FileNotFoundException("Selected executable does not exist.", fullPath);
                    }

                    Check(WfpNative.FwpmGetAppIdFromFileName0(fullPath, out var appId), "FwpmGetAppIdFromFileName0");
                    string applicationId = ReadAppId(appId);
                    // A duplicate's blob is freed at once because it never enters applications, so
                    // the finally block cannot free it a second time.
                    if (!identities.Add(applicationId))
                    {
                        WfpNative.FwpmFreeMemory0(ref appId);
                        continue;
                    }
                    applications.Add((fullPath, appId, applicationId));
                }

                if (applications.Count == 0)
                {
                    throw new InvalidOperationException("No unique application identities were resolved from the selected executables.");
                }

                // The keys are derived before the transaction starts. Filters left with these same
                // keys by an earlier configuration of the same executables are then deleted before
                // the new ones are added.
                var keysToDelete = CollectFilterKeys(applications.Select(static entry => entry.ApplicationId));

                // Everything from here to the commit is one transaction. Any failing delete or add
                // throws, the finally block aborts, and the engine keeps its prior state.
                Check(WfpNative.FwpmTransactionBegin0(_engineHandle, 0), "FwpmTransactionBegin0");
                transactionOpen = true;

                // Stale objects go first, because adding a provider, sublayer, callout or filter
                // whose key is already present would fail.
                DeleteKnownObjects(_engineHandle, keysToDelete);
                // Objects are added in dependency order: first the provider, then the sublayer and
                // callouts that name it, then the filters that name the sublayer and the callouts.
                AddProviderAndSublayer();
                AddCallout(AppTunnelWfpGuids.ConnectRedirectV4, WfpNative.LayerConnectRedirectV4, "AppTunnel TCP connect redirect IPv4");
                AddCallout(AppTunnelWfpGuids.ConnectRedirectV6, WfpNative.LayerConnectRedirectV6, "AppTunnel TCP connect redirect IPv6");
                AddCallout(AppTunnelWfpGuids.AuthConnectV4, WfpNative.LayerAuthConnectV4, "AppTunnel redirected authorization IPv4");
                AddCallout(AppTunnelWfpGuids.AuthConnectV6, WfpNative.LayerAuthConnectV6, "AppTunnel redirected authorization IPv6");
                foreach (var application in applications)
                {
                    // Each application gets one filter per template. Every filter has a key
                    // derived from the template key and the APP_ID, and its condition points at
                    // that application's blob.
                    foreach (var definition in WfpAppFilterKeys.CreateDefinitionsForApplication(application.ApplicationId))
                    {
                        AddTcpAppFilter(definition, application.Blob);
                    }
                }

                Check(WfpNative.FwpmTransactionCommit0(_engineHandle), "FwpmTransactionCommit0");
                // Cleared before returning so the finally block does not try to abort a committed
                // transaction.
                transactionOpen = false;
                _configured = true;
                return applications.Select(static application => application.ApplicationId).ToArray();
            }
            finally
            {
                if (transactionOpen)
                {
                    // Aborting rolls back the deletes as well as the adds, so stale objects
                    // removed earlier in this transaction are restored.
                    WfpNative.FwpmTransactionAbort0(_engineHandle);
                }
                foreach (var application in applications)
                {
                    // Copied to a local because FwpmFreeMemory0 takes the pointer by ref, and a
                    // field of a foreach variable cannot be passed by ref.
                    IntPtr blob = application.Blob;
                    WfpNative.FwpmFreeMemory0(ref blob);
                }
            }
        }

        /// <summary>
        /// Removes AppTunnel objects whichever session created them, and returns the names of those
        /// actually deleted, such as "callout auth v4" or "provider". Objects already absent are
        /// left out, so an immediate second call returns an empty list.
        /// </summary>
        public static IReadOnlyList<string> CleanupKnownObjects()
        {
            IReadOnlyList<Guid> keysFromInventory;
            try
            {
                // The inventory is read through a separate engine handle before this transaction
                // begins. It supplies per-application filter keys that this method has no other
                // way to compute.
                keysFromInventory = WfpCommittedFilterInspector.EnumerateAppTunnelFilters()
                    .Select(static filter => filter.FilterKey)
                    .Distinct()
                    .ToArray();
            }
            catch (WfpException)
            {
                // If enumeration fails, cleanup continues with only the legacy fixed filter keys
                // plus the fixed callout, sublayer and provider keys.
                keysFromInventory = Array.Empty<Guid>();
            }

            var session = new WfpNative.FwpmSession0();
            Check(WfpNative.FwpmEngineOpen0(null, RpcAuthenticationWinNt, IntPtr.Zero, ref session, out var engine), "FwpmEngineOpen0");
            bool transactionOpen = false;
            try
            {
                var deleted = new List<string>();
                Check(WfpNative.FwpmTransactionBegin0(engine, 0), "FwpmTransactionBegin0");
                transactionOpen = true;
                // Passing the list makes Delete record each object it removes.
                DeleteKnownObjects(engine, keysFromInventory, deleted);
                Check(WfpNative.FwpmTransactionCommit0(engine), "FwpmTransactionCommit0");
                transactionOpen = false;
                return deleted;
            }
            finally
            {
                if (transactionOpen)
                {
                    WfpNative.FwpmTransactionAbort0(engine);
                }
                // The engine is closed on every path; a failed close throws a WfpException from
                // here.
                CloseEngine(engine);
            }
        }

        public void Dispose()
        {
            // Interlocked.Exchange ensures that only the first of several Dispose calls, including
            // concurrent ones, sees the live handle and closes it.
            IntPtr engine = Interlocked.Exchange(ref _engineHandle, IntPtr.Zero);
            if (engine == IntPtr.Zero)
            {
                return;
            }
            // Under WFP's dynamic-session rule, closing this handle is also what makes the engine
            // drop the objects ConfigureSelectedApplications added through it.
            CloseEngine(engine);
        }

        /// <summary>
        /// Adds the provider, then the sublayer that names it. The display strings and the
        /// provider-key pointer stay allocated until both Add calls have returned.
        /// </summary>
        private void AddProviderAndSublayer()
        {
            using var allocations = new NativeAllocationScope();
            var provider = new WfpNative.FwpmProvider0
            {
                ProviderKey = AppTunnelWfpGuids.Provider,
                DisplayData = Display(allocations, "AppTunnel PHASE 3.6", "Non-persistent WFP selected-application TCP")
            };
            Check(WfpNative.FwpmProviderAdd0(_engineHandle, ref provider, IntPtr.Zero), "FwpmProviderAdd0");
            // The sublayer refers to its provider through a pointer to a native copy of the GUID,
            // not by value.
            nint providerKey = allocations.Structure(AppTunnelWfpGuids.Provider);
            var sublayer = new WfpNative.FwpmSublayer0
            {
                SublayerKey = AppTunnelWfpGuids.Sublayer,
                DisplayData = Display(allocations, "AppTunnel selected applications", "Exact APP_ID TCP only; no catch-all filters"),
                ProviderKey = providerKey,
                Weight = 256
            };
            Check(WfpNative.FwpmSubLayerAdd0(_engineHandle, ref sublayer, IntPtr.Zero), "FwpmSubLayerAdd0");
        }

        /// <summary>
        /// Registers a callout under the AppTunnel provider for one layer. The callout id returned
        /// by the engine is discarded, because callouts are later deleted by key.
        /// </summary>
        private void AddCallout(Guid key, Guid layer, string name)
        {
            using var allocations = new NativeAllocationScope();
            var callout = new WfpNative.FwpmCallout0
            {
                CalloutKey = key,
                DisplayData = Display(allocations, name, "AppTunnel selected-application TCP"),
                ProviderKey = allocations.Structure(AppTunnelWfpGuids.Provider),
                ApplicableLayer = layer
            };
            Check(WfpNative.FwpmCalloutAdd0(_engineHandle, ref callout, IntPtr.Zero, out _), "FwpmCalloutAdd0 (" + name + ")");
        }

        /// <summary>
        /// Adds one filter that matches only when both conditions hold: the definition's
        /// application field equals the APP_ID blob, and the IP protocol equals 6 (TCP).
        /// </summary>
        private void AddTcpAppFilter(WfpFilterDefinition definition, IntPtr appId)
        {
            using var allocations = new NativeAllocationScope();
            var conditions = new WfpNative.FwpmFilterCondition0[]
            {
                new()
                {
                    FieldKey = definition.ApplicationConditionKey,
                    MatchType = WfpNative.FwpMatchEqual,
                    ConditionValue = new WfpNative.FwpValue0
                    {
                        Type = WfpNative.FwpDataType.ByteBlob,
                        Value = new WfpNative.FwpValueUnion { Pointer = appId }
                    }
                },
                new()
                {
                    FieldKey = WfpNative.ConditionIpProtocol,
                    MatchType = WfpNative.FwpMatchEqual,
                    ConditionValue = new WfpNative.FwpValue0
                    {
                        Type = WfpNative.FwpDataType.UInt8,
                        Value = new WfpNative.FwpValueUnion { UInt8 = 6 }
                    }
                }
            };
            var filter = new WfpNative.FwpmFilter0
            {
                FilterKey = definition.FilterKey,
                DisplayData = Display(allocations, definition.Name, "Exact executable APP_ID and TCP only"),
                Flags = definition.Flags,
                ProviderKey = allocations.Structure(AppTunnelWfpGuids.Provider),
                LayerKey = definition.LayerKey,
                SublayerKey = AppTunnelWfpGuids.Sublayer,
                Weight = new WfpNative.FwpValue0 { Type = WfpNative.FwpDataType.Empty },
                ConditionCount = (uint)conditions.Length,
                Conditions = allocations.Array(conditions),
                Action = new WfpNative.FwpmAction0
                {
                    Type = definition.ActionType,
                    CalloutKey = definition.CalloutKey
                }
            };
            Check(WfpNative.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, out _), "FwpmFilterAdd0 (" + definition.Name + ")");
        }

        /// <summary>
        /// Both strings live in the caller's scope, so the returned display data must be used
        /// before that scope is disposed.
        /// </summary>
        private static WfpNative.FwpmDisplayData0 Display(NativeAllocationScope allocations, string name, string description) =>
            new()
            {
                Name = allocations.String(name),
                Description = allocations.String(description)
            };

        /// <summary>
        /// Decodes an FWP byte blob as UTF-16 text with trailing NULs removed. Unlike
        /// WfpApplicationIdResolver.Resolve, an empty blob returns a placeholder instead of
        /// throwing; the inspector also calls this for filters it reads back from the engine.
        /// </summary>
        internal static string ReadAppId(IntPtr appIdPointer)
        {
            var blob = Marshal.PtrToStructure<WfpNative.FwpByteBlob>(appIdPointer);
            if (blob.Size == 0 || blob.Data == IntPtr.Zero)
            {
                return "<empty APP_ID>";
            }
            byte[] bytes = new byte[blob.Size];
            Marshal.Copy(blob.Data, bytes, 0, bytes.Length);
            // For example, 8 bytes holding "ab" followed by two UTF-16 NULs decode to "ab\0\0" and
            // trim to "ab".
            return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
        }

        /// <summary>
        /// Filter keys are the four legacy keys plus the given ones, de-duplicated by the set.
        /// Filters go first, then callouts, sublayer and provider, because filters reference all
        /// three and the engine refuses to delete an object still in use.
        /// </summary>
        private static void DeleteKnownObjects(IntPtr engine, IEnumerable<Guid> additionalFilterKeys, ICollection<string>? reportDeleted = null)
        {
            var filterKeys = new HashSet<Guid>(LegacyFixedFilterKeys);
            foreach (Guid key in additionalFilterKeys)
            {
                filterKeys.Add(key);
            }
            foreach (Guid key in filterKeys)
            {
                // Each reported name is "filter " followed by the key's 32 hex digits without
                // dashes (format N).
                Delete(engine, key, WfpNative.FwpmFilterDeleteByKey0, FilterNotFound, $"filter {key:N}", reportDeleted);
            }
            Delete(engine, AppTunnelWfpGuids.AuthConnectV6, WfpNative.FwpmCalloutDeleteByKey0, CalloutNotFound, "callout auth v6", reportDeleted);
            Delete(engine, AppTunnelWfpGuids.AuthConnectV4, WfpNative.FwpmCalloutDeleteByKey0, CalloutNotFound, "callout auth v4", reportDeleted);
            Delete(engine, AppTunnelWfpGuids.ConnectRedirectV6, WfpNative.FwpmCalloutDeleteByKey0, CalloutNotFound, "callout redirect v6", reportDeleted);
            Delete(engine, AppTunnelWfpGuids.ConnectRedirectV4, WfpNative.FwpmCalloutDeleteByKey0, CalloutNotFound, "callout redirect v4", reportDeleted);
            Delete(engine, AppTunnelWfpGuids.Sublayer, WfpNative.FwpmSubLayerDeleteByKey0, SublayerNotFound, "sublayer", reportDeleted);
            Delete(engine, AppTunnelWfpGuids.Provider, WfpNative.FwpmProviderDeleteByKey0, ProviderNotFound, "provider", reportDeleted);
        }

        /// <summary>
        /// Collects every filter key ConfigureSelectedApplications will add for these APP_IDs: one
        /// per template per application.
        /// </summary>
        private static IReadOnlyList<Guid> CollectFilterKeys(IEnumerable<string> applicationIds)
        {
            var keys = new List<Guid>();
            foreach (string applicationId in applicationIds)
            {
                foreach (var definition in WfpAppFilterKeys.CreateDefinitionsForApplication(applicationId))
                {
                    keys.Add(definition.FilterKey);
                }
            }
            return keys;
        }

        /// <summary>
        /// Calls one DeleteByKey import. Success records the name, this kind's not-found status is
        /// ignored, and any other status throws, which aborts the caller's transaction through its
        /// finally block.
        /// </summary>
        private static void Delete(IntPtr engine, Guid key, DeleteByKey delete, uint notFoundStatus, string name, ICollection<string>? reportDeleted)
        {
            uint status = delete(engine, ref key);
            if (status == WfpNative.Success)
            {
                reportDeleted?.Add(name);
                return;
            }
            if (status != notFoundStatus)
            {
                throw new WfpException("Delete stale " + name, status);
            }
        }

        private static void CloseEngine(IntPtr engine) =>
            Check(WfpNative.FwpmEngineClose0(engine), "FwpmEngineClose0");

        /// <summary>
        /// Turns any status other than WfpNative.Success into a WfpException that names the
        /// operation.
        /// </summary>
        private static void Check(uint status, string operation)
        {
            if (status != WfpNative.Success)
            {
                throw new WfpException(operation, status);
            }
        }
    }
}
