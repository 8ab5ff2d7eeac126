/*
 * Declares a single method that resolves the authorized Windows identity.
 */
namespace AppTunnel.Service.Security;

public interface IAuthorizedIdentityResolver
{
    AuthorizedWindowsIdentity Resolve();
}
