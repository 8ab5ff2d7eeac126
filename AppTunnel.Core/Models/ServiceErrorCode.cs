/*
 * Error categories a service operation can report; ServiceError maps each to a user message, and
 * InternalError gets the generic default.
 */
namespace AppTunnel.Core.Models;

public enum ServiceErrorCode
{
    InvalidRequest,
    InvalidState,
    Unauthorized,
    ServiceUnavailable,
    MultiAppNotYetSupported,
    ConnectionFailed,
    DisconnectionFailed,
    SubscriptionRequired,
    DeviceLimitReached,
    VpnActiveDeviceLimitReached,
    ChannelUnavailable,
    BackendUnavailable,
    InternalError,
}
