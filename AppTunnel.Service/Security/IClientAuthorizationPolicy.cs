/*
 * Declares a try-style check of a pipe client against an expected identity.
 */
using System.IO.Pipes;

namespace AppTunnel.Service.Security;

public interface IClientAuthorizationPolicy
{
    bool TryAuthorize(NamedPipeServerStream pipe, AuthorizedWindowsIdentity expectedIdentity, out AuthorizedClientContext client);
}
