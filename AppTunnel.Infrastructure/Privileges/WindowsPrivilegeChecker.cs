/*
 * Reports whether the current Windows identity is in the built-in Administrators role, and
 * disposes the identity after the check.
 */
using System.Security.Principal;
using AppTunnel.Core.Abstractions;

namespace AppTunnel.Infrastructure.Privileges;

public sealed class WindowsPrivilegeChecker : IPrivilegeChecker
{
    public bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
