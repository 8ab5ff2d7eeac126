namespace AppTunnel.Service.Runtime;

/// <summary>
/// Typed runtime failure. Its string form is the type name plus the failing stage.
/// </summary>
public sealed class AppTunnelRuntimeException : Exception
{
    public AppTunnelRuntimeException(RuntimeStage stage)
        : base($"AppTunnel runtime failed at stage {stage}.")
    {
        Stage = stage;
    }

    public RuntimeStage Stage { get; }

    /// <summary>
    /// Omits the message and stack trace; only the stage is shown.
    /// </summary>
    public override string ToString() => $"AppTunnelRuntimeException {{ Stage = {Stage} }}";
}
