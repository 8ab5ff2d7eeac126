using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace AppTunnel.TransparentProxy;

internal static class Program
{
    /// <summary>
    /// Parses the options, listens on 127.0.0.1/[::1] at --listen-port, prints the ready line the
    /// service waits for and relays until Ctrl+C or SIGTERM.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (!ProxyOptions.TryParse(args, out var parsed, out var error))
        {
            Console.Error.WriteLine(error);
            // Exit codes are distinct: 2 for bad arguments, 3 when the connector cannot be built,
            // 4 when listening fails, 0 after a clean stop.
            return 2;
        }

        var options = parsed!;
        IOutboundRelayConnector connector;
        try
        {
            connector = CreateConnector(options);
        }
        catch (Exception ex)
        {
            // Only the exception type name is written; the message is left out.
            Console.Error.WriteLine($"The gateway session file could not be used ({ex.GetType().Name}).");
            return 3;
        }

        using var stop = new CancellationTokenSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        using var server = new TransparentProxyServer(options, connector);
        try
        {
            server.Start();
        }
        catch (SocketException ex)
        {
            Console.Error.WriteLine($"TransparentProxy could not listen on port {options.ListenPort} ({ex.SocketErrorCode}).");
            return 4;
        }

        // This is the ready line. It is printed only after Start succeeds, so the listener is
        // already bound.
        Console.WriteLine(
            $"TransparentProxy ready; listen=127.0.0.1/[::1]:{server.ListenPort}; Inbound={options.InboundMode}; " +
            $"RelayMode={options.RelayMode}; Selected={options.SelectedProcessName}");
        await server.RunAsync(stop.Token);
        Console.WriteLine("TransparentProxy stopped.");
        return 0;

        void Stop(PosixSignalContext context)
        {
            // Suppresses the default process termination, so RunAsync can return and the server is
            // disposed before exit.
            context.Cancel = true;
            stop.Cancel();
        }
    }

    /// <summary>
    /// Session loading and the connector's loopback and TLS checks may throw; Main reports any of
    /// these as exit code 3.
    /// </summary>
    internal static IOutboundRelayConnector CreateConnector(ProxyOptions options) =>
        options.RelayMode == TransparentProxyRelayMode.LocustGateway
            ? new LocustGatewayOutboundRelayConnector(
                options.GatewayHost!,
                options.GatewayPort,
                GatewaySessionMaterial.LoadFromFile(options.GatewaySessionFile!),
                options.GatewayTransportSecurity,
                options.GatewayTlsServerName)
            : new DirectSocksOutboundRelayConnector(options.MihomoSocksEndpoint);
}
