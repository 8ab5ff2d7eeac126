namespace Locust.Gateway.Contracts;

/// <summary>
/// Transport between TransparentProxy and the Gateway: plaintext (loopback only) or TLS.
/// </summary>
public enum GatewayTransportSecurity
{
    /// <summary>
    /// Zero is Plaintext, so an unset value means plaintext.
    /// </summary>
    Plaintext = 0,
    Tls = 1,
}
