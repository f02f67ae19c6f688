using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IscsiMate.Models;

/// <summary>
/// What the window remembers between runs, in one JSON file in the data folder.
/// </summary>
public sealed class AppSettings
{
    public const int DefaultPort = 3260;

    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = DefaultPort;
    public bool UseChap { get; set; }
    public string ChapUser { get; set; } = string.Empty;
    public bool PersistentLogin { get; set; }
    /// <summary>
    /// The CHAP password protected with DPAPI for the current user, in Base64; null when none is
    /// saved.
    /// </summary>
    public string? ProtectedChapPassword { get; set; }

    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IscsiMate");

    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Throws where DPAPI does not exist (PlatformNotSupportedException) or fails.
    /// </summary>
    public void ProtectPassword(string password) =>
        ProtectedChapPassword = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    public string UnprotectPassword() =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(ProtectedChapPassword!), null, DataProtectionScope.CurrentUser));
}
