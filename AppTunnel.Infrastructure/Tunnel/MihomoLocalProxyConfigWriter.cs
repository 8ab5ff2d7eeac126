using System;
using System.Globalization;
using System.IO;
using System.Text;
using AppTunnel.Core.Models;
using AppTunnel.Core.Tunnel;

namespace AppTunnel.Infrastructure.Tunnel;

/// <summary>
/// mihomo configuration without TUN: a local SOCKS listener on 127.0.0.1:57891 and the
/// external controller on 127.0.0.1:33332, sending every connection to the selected
/// SOCKS5 server.
/// </summary>
public sealed class MihomoLocalProxyConfigWriter
{
    private const int SocksPort = 57891;
    private const string ExternalController = "127.0.0.1:33332";
    /// <summary>
    /// This name must match the target of the MATCH rule written below.
    /// </summary>
    private const string UpstreamName = "apptunnel-upstream";

    public void Write(string outputPath, VpnServer server)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(server);
        // Validation runs before anything is written, so an invalid server leaves an existing file
        // untouched.
        if (!ServerValidator.TryValidateSocks5(server, out var error))
        {
            throw new InvalidOperationException(error);
        }

        // The single MATCH rule sends every connection to this one upstream. With TUN disabled and
        // a loopback bind, only local clients reach the listeners.
        var yaml = new StringBuilder()
            .AppendLine("# AppTunnel local proxy: no TUN, loopback listeners only.")
            .AppendLine(CultureInfo.InvariantCulture, $"socks-port: {SocksPort}")
            .AppendLine("allow-lan: false")
            .AppendLine("bind-address: \"127.0.0.1\"")
            .AppendLine("mode: rule")
            .AppendLine("log-level: info")
            .AppendLine($"external-controller: {Quote(ExternalController)}")
            .AppendLine("tun:")
            .AppendLine("  enable: false")
            .AppendLine("proxies:")
            .AppendLine($"  - name: {Quote(UpstreamName)}")
            .AppendLine("    type: socks5")
            .AppendLine($"    server: {Quote(server.Host.Trim())}")
            .AppendLine(CultureInfo.InvariantCulture, $"    port: {server.Port}");
        if (!string.IsNullOrEmpty(server.Username))
        {
            // Credentials are written only when non-empty, and always through Quote, so characters
            // such as ':' or '#' cannot break the YAML.
            yaml.AppendLine($"    username: {Quote(server.Username)}");
        }

        if (!string.IsNullOrEmpty(server.Password))
        {
            yaml.AppendLine($"    password: {Quote(server.Password)}");
        }

        yaml.AppendLine("rules:")
            .AppendLine($"  - MATCH,{UpstreamName}");

        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Any previous configuration at this path is overwritten.
        File.WriteAllText(outputPath, yaml.ToString());
    }

    /// <summary>YAML double-quoted scalar: backslash, quote and control characters escaped.</summary>
    private static string Quote(string value)
    {
        var quoted = new StringBuilder(value.Length + 2).Append('"');
        foreach (var character in value)
        {
            if (character is '\\' or '"')
            {
                quoted.Append('\\').Append(character);
            }
            else if (char.IsControl(character) || character is '\u2028' or '\u2029')
            {
                quoted.Append(CultureInfo.InvariantCulture, $"\\u{(int)character:X4}");
            }
            else
            {
                quoted.Append(character);
            }
        }

        return quoted.Append('"').ToString();
    }
}
