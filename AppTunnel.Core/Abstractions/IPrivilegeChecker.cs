namespace AppTunnel.Core.Abstractions;

/// <summary>
/// Проверка, что текущий процесс имеет права администратора.
/// </summary>
public interface IPrivilegeChecker
{
    bool IsAdministrator();
}
