using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeTro.Services;

/// <summary>The game client on this machine, and the server's reachability and website API.</summary>
public static class GameClient
{
    private const string Exe = "aion.bin";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>A client folder is the one containing bin32 / bin64 with the game's executable.</summary>
    public static bool IsValidClient(string? dir) =>
        !string.IsNullOrWhiteSpace(dir) && (File.Exists(Path.Combine(dir, "bin32", Exe)) || File.Exists(Path.Combine(dir, "bin64", Exe)));

    /// <summary>The folders under l10n, lower case and sorted.</summary>
    public static List<string> Languages(string dir)
    {
        var l10n = Path.Combine(dir, "l10n");
        if (!Directory.Exists(l10n)) return new();
        return Directory.GetDirectories(l10n).Select(d => Path.GetFileName(d).ToLowerInvariant()).Order().ToList();
    }

    public static void Launch(ServerInfo server, Options options)
    {
        var bin = Path.Combine(options.ClientDir, options.Run64 ? "bin64" : "bin32");
        var exe = Path.Combine(bin, Exe);
        if (!File.Exists(exe)) throw new FileNotFoundException($"The game client was not found: {exe}");
        var args = $"-ip:{server.Ip} -port:{server.Port} -lang:{options.Language}";
        // Skips the web pages the client opens at start.
        if (options.FastStartUp) args += " -noweb -nowebshop";
        var psi = new ProcessStartInfo(exe, args) { WorkingDirectory = bin, UseShellExecute = false };
        // Windows' compatibility mode for the client process.
        if (options.ForceWin7) psi.Environment["__COMPAT_LAYER"] = "WIN7RTM";
        Process.Start(psi)?.Dispose();
    }

    public static bool IsRunning()
    {
        var found = Process.GetProcessesByName(Exe);
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    /// <summary>Milliseconds a TCP connect took, or -1 when none succeeded within the timeout. Never throws.</summary>
    public static async Task<int> PingAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var tcp = new TcpClient();
            var sw = Stopwatch.StartNew();
            await tcp.ConnectAsync(host, port, cts.Token);
            return (int)sw.ElapsedMilliseconds;
        }
        catch { return -1; }
    }

    /// <summary>The JSON at url, or null for a blank url or any failure. Never throws.</summary>
    public static async Task<JsonDocument?> FetchApiAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            await using var body = await Http.GetStreamAsync(url);
            return await JsonDocument.ParseAsync(body);
        }
        catch { return null; }
    }
}
