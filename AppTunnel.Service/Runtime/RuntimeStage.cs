namespace AppTunnel.Service.Runtime;

/// <summary>
/// Runtime component or phase that an <see cref="AppTunnelRuntimeException"/> reports.
/// </summary>
public enum RuntimeStage
{
    Validation,
    Mihomo,
    TransparentProxy,
    Driver,
    Interception,
    Cleanup,
    StartupRecovery
}

/// <summary>
/// Bounded connect stages logged and reported by <see cref="RuntimeStageDiagnostics"/>.
/// </summary>
public enum RuntimeDiagnosticStage
{
    CONNECT_VALIDATE_REQUEST,
    CONNECT_CANONICALIZE_APP,
    CONNECT_RESOLVE_APP_ID,
    CONNECT_STALE_CLEANUP,
    CONNECT_CAPTURE_NETWORK_BASELINE,
    CONNECT_START_MIHOMO,
    CONNECT_WAIT_MIHOMO,
    CONNECT_START_TRANSPARENT_PROXY,
    CONNECT_WAIT_TRANSPARENT_PROXY,
    CONNECT_START_DRIVER,
    CONNECT_CONFIGURE_DRIVER,
    CONNECT_CREATE_WFP_SESSION,
    CONNECT_VERIFY_FILTERS,
    CONNECT_VERIFY_NETWORK_STATE
}
