using System;
using System.IO;
using System.Text.Json;

namespace FenbeTro.Services;

/// <summary>What the Play button shows. Ready comes first, so it is the default.</summary>
public enum PlayState { Ready, Checking, Updating, Launching, Running, NoClient }

/// <summary>The server this launcher belongs to, read from server.json beside the program.</summary>
public class ServerInfo
{
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
    /// <summary>The login server's port.</summary>
    public int Port { get; set; }
    public int GamePort { get; set; }
    /// <summary>Base address of the patch files and their manifest.json.</summary>
    public string Patch { get; set; } = "";
    /// <summary>Address of the JSON with the players online and the news.</summary>
    public string? Api { get; set; }
    public string? Website { get; set; }

    /// <summary>camelCase names, read case-insensitively, written indented.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static ServerInfo Load() =>
        JsonSerializer.Deserialize<ServerInfo>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.json")), Json)!;
}

/// <summary>The player's settings, kept in settings.json beside the program.</summary>
public class Options
{
    public string ClientDir { get; set; } = "";
    public bool Run64 { get; set; }
    public string Language { get; set; } = "eng";
    public bool FastStartUp { get; set; }
    public bool ForceWin7 { get; set; }
    public bool MinimizeOnPlay { get; set; }

    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>The saved settings, or the defaults when none are saved yet.</summary>
    public static Options Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<Options>(File.ReadAllText(FilePath), ServerInfo.Json) ?? new() : new();

    /// <summary>Errors reach the caller, which reports them.</summary>
    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, ServerInfo.Json));
}
