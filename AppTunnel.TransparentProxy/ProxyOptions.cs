/*
 * Turns command-line arguments into a ProxyOptions record for either direct SOCKS relay or gateway
 * relay. TryParse first collects --name value pairs into a case-insensitive map, then picks the
 * relay mode and inbound mode from their text and validates the fields that mode needs. Gateway
 * mode checks the host, port, an existing session file, the transport and the loopback rule shared
 * with the gateway connector. Direct mode needs only the mihomo port. Errors are returned as a
 * message with false rather than thrown.
 */
using System.Net;
using Locust.Gateway.Contracts;

namespace AppTunnel.TransparentProxy;

/// <summary>
/// TryParse requires --gateway-port in gateway mode, so the 7444 default only applies when the
/// record is constructed directly.
/// </summary>
internal sealed record ProxyOptions(
    int ListenPort,
    IPEndPoint MihomoSocksEndpoint,
    string SelectedProcessName,
    string? TelemetryFile = null,
    TransparentProxyRelayMode RelayMode = TransparentProxyRelayMode.DirectSocks,
    string? GatewayHost = null,
    int GatewayPort = 7444,
    string? GatewaySessionFile = null,
    GatewayTransportSecurity GatewayTransportSecurity = GatewayTransportSecurity.Plaintext,
    string? GatewayTlsServerName = null,
    TransparentProxyInboundMode InboundMode = TransparentProxyInboundMode.WfpRedirect)
{
    public static bool TryParse(string[] args, out ProxyOptions? options, out string error)
    {
        options = null;
        error = string.Empty;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read strictly in pairs, and each even index must start with -- and have a
        // following value. For example, ['--listen-port', '8080', '--selected'] fails at
        // '--selected' because no value follows it.
        for (var index = 0; index < args.Length; index += 2)
        {
            if (index + 1 >= args.Length || !args[index].StartsWith("--", StringComparison.Ordinal))
            {
                error = $"Invalid argument near '{args[index]}'.";
                return false;
            }
            // The key drops its two leading dashes. A repeated key keeps its last value, and
            // lookups ignore case.
            values[args[index][2..]] = args[index + 1];
        }

        // Any value other than gateway or locust-gateway, including a misspelling, selects direct
        // SOCKS mode.
        var relayModeText = values.GetValueOrDefault("relay-mode") ?? "direct-socks";
        var relayMode = string.Equals(relayModeText, "gateway", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(relayModeText, "locust-gateway", StringComparison.OrdinalIgnoreCase)
            ? TransparentProxyRelayMode.LocustGateway
            : TransparentProxyRelayMode.DirectSocks;

        if (!TryPort(values, "listen-port", out var listenPort))
        {
            error = "--listen-port must be a valid TCP port.";
            return false;
        }

        var selected = values.GetValueOrDefault("selected");
        if (string.IsNullOrWhiteSpace(selected))
        {
            error = "--selected is required.";
            return false;
        }

        var telemetryFile = values.GetValueOrDefault("telemetry-file");
        // In the same way, socks5 or socks selects SOCKS5 inbound, and any other value selects WFP
        // redirect.
        var inboundModeText = values.GetValueOrDefault("inbound-mode") ?? "wfp";
        var inboundMode = string.Equals(inboundModeText, "socks5", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(inboundModeText, "socks", StringComparison.OrdinalIgnoreCase)
            ? TransparentProxyInboundMode.Socks5
            : TransparentProxyInboundMode.WfpRedirect;

        if (relayMode == TransparentProxyRelayMode.LocustGateway)
        {
            var gatewayHost = values.GetValueOrDefault("gateway-host");
            if (string.IsNullOrWhiteSpace(gatewayHost))
            {
                error = "--gateway-host is required for relay-mode gateway.";
                return false;
            }
            if (!TryPort(values, "gateway-port", out var gatewayPort))
            {
                error = "--gateway-port must be a valid TCP port for relay-mode gateway.";
                return false;
            }
            var sessionFile = values.GetValueOrDefault("gateway-session-file");
            // The session file must exist at parse time, but its contents are not read here.
            if (string.IsNullOrWhiteSpace(sessionFile) || !File.Exists(sessionFile))
            {
                error = "--gateway-session-file must point to an existing session file.";
                return false;
            }
            // A missing value defaults to Plaintext, and transport names are matched ignoring
            // case.
            var transportModeRaw = values.GetValueOrDefault("gateway-transport") ?? nameof(GatewayTransportSecurity.Plaintext);
            if (!Enum.TryParse<GatewayTransportSecurity>(transportModeRaw, ignoreCase: true, out var transportSecurity))
            {
                error = "--gateway-transport must be Plaintext or Tls.";
                return false;
            }
            // This is the same loopback rule the connector constructor enforces, reported here as
            // an argument error instead of an exception.
            if (transportSecurity == GatewayTransportSecurity.Plaintext
                && !LocustGatewayOutboundRelayConnector.IsLoopbackHost(gatewayHost))
            {
                error = "Plaintext --gateway-transport requires a loopback --gateway-host.";
                return false;
            }
            var gatewayTlsServerName = values.GetValueOrDefault("gateway-tls-server-name");
            if (transportSecurity == GatewayTransportSecurity.Tls
                && string.IsNullOrWhiteSpace(gatewayTlsServerName)
                && string.IsNullOrWhiteSpace(gatewayHost))
            {
                error = "TLS gateway transport requires --gateway-host or --gateway-tls-server-name.";
                return false;
            }

            // The session file path is made absolute, and the host and server name are trimmed. A
            // blank telemetry file or server name becomes null.
            options = new ProxyOptions(
                listenPort,
                new IPEndPoint(IPAddress.Loopback, 1),
                selected,
                string.IsNullOrWhiteSpace(telemetryFile) ? null : telemetryFile,
                TransparentProxyRelayMode.LocustGateway,
                gatewayHost.Trim(),
                gatewayPort,
                Path.GetFullPath(sessionFile),
                transportSecurity,
                string.IsNullOrWhiteSpace(gatewayTlsServerName) ? null : gatewayTlsServerName.Trim(),
                inboundMode);
            return true;
        }

        // This point is reached only in direct mode, where the mihomo port is required and the
        // gateway fields keep their record defaults.
        if (!TryPort(values, "mihomo-port", out var mihomoPort))
        {
            error = "Both --listen-port and --mihomo-port must be valid TCP ports.";
            return false;
        }

        options = new ProxyOptions(
            listenPort,
            new IPEndPoint(IPAddress.Loopback, mihomoPort),
            selected,
            string.IsNullOrWhiteSpace(telemetryFile) ? null : telemetryFile,
            TransparentProxyRelayMode.DirectSocks,
            InboundMode: inboundMode);
        return true;
    }

    /// <summary>
    /// Fails for a missing key because null does not parse, for non-numbers, and for values outside
    /// 1–65535; for example, '0' and '70000' both fail.
    /// </summary>
    private static bool TryPort(
        IReadOnlyDictionary<string, string> values, string name, out int port) =>
        int.TryParse(values.GetValueOrDefault(name), out port) && port is > 0 and <= 65535;
}
