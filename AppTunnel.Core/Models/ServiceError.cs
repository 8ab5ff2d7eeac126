/*
 * Pairs an error code with a user-facing message. The private constructor forces creation through
 * FromCode, so the message always comes from the fixed code-to-text table in GetUserMessage and
 * cannot be supplied by callers. ToString prints only the code.
 */
namespace AppTunnel.Core.Models;

public sealed class ServiceError
{
    private ServiceError(ServiceErrorCode code, string userMessage)
    {
        Code = code;
        UserMessage = userMessage;
    }

    public ServiceErrorCode Code { get; }

    public string UserMessage { get; }

    public static ServiceError FromCode(ServiceErrorCode code)
    {
        return new ServiceError(code, GetUserMessage(code));
    }

    public override string ToString()
    {
        return $"ServiceError {{ Code = {Code} }}";
    }

    /// <summary>
    /// Maps each code to its message. InternalError and any unlisted value fall to the generic
    /// default text, including an integer cast to the enum that names no member.
    /// </summary>
    private static string GetUserMessage(ServiceErrorCode code)
    {
        return code switch
        {
            ServiceErrorCode.InvalidRequest => "The connection request is invalid.",
            ServiceErrorCode.InvalidState => "Служба не может выполнить эту операцию в текущем состоянии. Попробуйте подключиться снова.",
            ServiceErrorCode.Unauthorized => "Сессия аккаунта недействительна. Войдите снова.",
            ServiceErrorCode.ServiceUnavailable => "Не удалось запустить службу LOCUST VPN. Переустановите приложение.",
            ServiceErrorCode.MultiAppNotYetSupported => "The selected application set could not be applied.",
            ServiceErrorCode.ConnectionFailed => "Не удалось установить соединение LOCUST VPN.",
            ServiceErrorCode.DisconnectionFailed => "AppTunnel could not finish disconnecting.",
            ServiceErrorCode.SubscriptionRequired => "Нет активной подписки. Оформите подписку, чтобы подключаться к VPN.",
            ServiceErrorCode.DeviceLimitReached => "Достигнут лимит привязанных устройств.",
            ServiceErrorCode.VpnActiveDeviceLimitReached => "Достигнут лимит активных VPN-подключений.",
            ServiceErrorCode.ChannelUnavailable => "Сервер сейчас недоступен. Выберите другой сервер.",
            ServiceErrorCode.BackendUnavailable => "Не удалось подключиться к серверу LOCUST.",
            _ => "An internal AppTunnel service error occurred.",
        };
    }
}
