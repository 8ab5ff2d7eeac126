using System;
using System.IO;
using System.Text.Json;
using AppTunnel.Core.Abstractions;
using AppTunnel.Core.Models;

namespace AppTunnel.Infrastructure.Settings;

public sealed class JsonUserSettingsStore : IUserSettingsStore
{
    /// <summary>
    /// The same options serve Load and Save, so property names round-trip in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public JsonUserSettingsStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>Returns default settings when the file does not exist yet.</summary>
    public UserSettings Load()
    {
        if (!File.Exists(_path))
        {
            return new UserSettings();
        }

        // A JSON null document yields default settings; malformed JSON throws.
        return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_path), SerializerOptions)
            ?? new UserSettings();
    }

    public void Save(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The directory is created on save because Load never creates it.
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_path, JsonSerializer.Serialize(settings, SerializerOptions));
    }
}
