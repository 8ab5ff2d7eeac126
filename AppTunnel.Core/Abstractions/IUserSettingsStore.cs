/*
 * Loads and saves the single UserSettings object that holds persisted user choices.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Abstractions;

public interface IUserSettingsStore
{
    UserSettings Load();

    void Save(UserSettings settings);
}
