/*
 * Holds user options and per-provider API keys, stored as JSON encrypted with Windows DPAPI for
 * the current user. Load returns defaults when no file exists, and Save and Meter create the
 * folder first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Navigator.Core;
namespace Navigator;
public class Settings
{
    public Vendor Provider { get; set; }
    public Dictionary<Vendor, string> Keys { get; set; } = [];
    /// <summary>
    /// Empty when the chosen provider has no stored key, which callers treat as a missing key.
    /// </summary>
    public string Key => Keys.GetValueOrDefault(Provider, "");
    public string VoiceKey { get; set; } = "";
    public double PanelOpacity { get; set; } = 0.76;
    public bool Speech { get; set; }
    public bool English { get; set; }
    public bool Right { get; set; }
    // Marker names entered in the settings dialog, keyed by color name ("red", "blue", "green").
    public Dictionary<string, string> Names { get; set; } = [];
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PermafrostNavigator");
    static readonly string FileName = Path.Combine(Folder, "settings.dpapi");
    /// <summary>
    /// Decrypting or parsing a damaged file throws, and the caller falls back to defaults.
    /// </summary>
    public static Settings Load() => File.Exists(FileName)
        ? JsonSerializer.Deserialize<Settings>(ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, DataProtectionScope.CurrentUser))!
        : new();
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        byte[] sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(this), null, DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then moving it over the old one keeps the previous file
        // whole if the write fails.
        File.WriteAllBytes(FileName + ".tmp", sealedBytes); File.Move(FileName + ".tmp", FileName, true);
    }

    // Local usage ledger; nothing leaves the machine.
    public static void Meter(object usage)
    {
        Directory.CreateDirectory(Folder);
        File.AppendAllText(Path.Combine(Folder, "usage.jsonl"), JsonSerializer.Serialize(new { utc = DateTimeOffset.UtcNow, usage }) + "\n");
    }
}
