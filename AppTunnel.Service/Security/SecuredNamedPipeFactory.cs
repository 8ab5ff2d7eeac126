/*
 * Creates server ends of the service's named pipe, each with an access list built for the identity
 * the resolver reports as authorized. The returned record pairs the stream with that identity, so
 * the connection can later be checked against the same expected user and session. Up to 16
 * concurrent instances share the pipe name.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AppTunnel.Service.Security;

public sealed record SecuredNamedPipeInstance(
    NamedPipeServerStream Stream,
    AuthorizedWindowsIdentity ExpectedIdentity);

public sealed class SecuredNamedPipeFactory(
    ServiceHostOptions options,
    IAuthorizedIdentityResolver identityResolver)
{
    private const int MaximumServerInstances = 16;

    public SecuredNamedPipeInstance Create()
    {
        var authorized = identityResolver.Resolve();
        // Query access is enough to read the service's SID, which the access list needs.
        using var serviceUser = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        var serviceSid = serviceUser.User
                         ?? throw new InvalidOperationException("The service Windows SID is unavailable.");

        var security = CreatePipeSecurity(authorized.Sid, serviceSid);
        var stream = NamedPipeServerStreamAcl.Create(
            options.PipeName,
            PipeDirection.InOut,
            MaximumServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.WriteThrough,
            inBufferSize: 4096,
            outBufferSize: 4096,
            pipeSecurity: security);

        return new SecuredNamedPipeInstance(stream, authorized);
    }

    private static PipeSecurity CreatePipeSecurity(
        SecurityIdentifier authorizedUser,
        SecurityIdentifier serviceIdentity)
    {
        var security = new PipeSecurity();
        // Protecting the list drops inherited entries, so only the rules added below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Non-optional defense in depth: deny remote/anonymous callers even if another
        // server instance accidentally exposes a broader endpoint later.
        AddDeny(security, new SecurityIdentifier(WellKnownSidType.AnonymousSid, null));
        AddDeny(security, new SecurityIdentifier(WellKnownSidType.NetworkSid, null));

        // LocalSystem, Administrators and the service account get full control, while the
        // authorized user gets read and write only and so lacks rights to change the pipe's
        // permissions.
        AddAllow(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl);
        AddAllow(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl);
        AddAllow(security, serviceIdentity, PipeAccessRights.FullControl);
        AddAllow(security, authorizedUser, PipeAccessRights.ReadWrite);

        return security;
    }

    private static void AddAllow(PipeSecurity security, SecurityIdentifier identity, PipeAccessRights rights)
        => security.AddAccessRule(new PipeAccessRule(identity, rights, AccessControlType.Allow));

    /// <summary>
    /// Each deny covers full control, so a caller in these groups is refused even if an allow rule
    /// also matches it.
    /// </summary>
    private static void AddDeny(PipeSecurity security, SecurityIdentifier identity)
        => security.AddAccessRule(new PipeAccessRule(identity, PipeAccessRights.FullControl, AccessControlType.Deny));
}
