using System.Net;
using System.Net.Sockets;
using System.Text;
using FenbeTro.Services;

namespace FenbeTro.Tests;

public class GameClientTests
{
    /// <summary>A client folder whose bin64/aion.bin writes its arguments and environment to args.txt.</summary>
    private static string MakeClient()
    {
        var dir = Directory.CreateTempSubdirectory("client").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "l10n", "eng"));
        Directory.CreateDirectory(Path.Combine(dir, "l10n", "DEU"));
        Directory.CreateDirectory(Path.Combine(dir, "bin64"));
        var exe = Path.Combine(dir, "bin64", "aion.bin");
        File.WriteAllText(exe, "#!/bin/sh\necho \"$* $__COMPAT_LAYER\" > args.txt\nsleep 3\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    [Fact]
    public void FindsTheClientAndItsLanguages()
    {
        var dir = MakeClient();
        Assert.True(GameClient.IsValidClient(dir));
        Assert.Equal(["deu", "eng"], GameClient.Languages(dir));

        var empty = Directory.CreateTempSubdirectory("noclient").FullName;
        Assert.False(GameClient.IsValidClient(empty));
        Assert.False(GameClient.IsValidClient(null));
        Assert.Empty(GameClient.Languages(empty));
    }

    [Fact]
    public async Task LaunchesTheChosenClientWithTheServerAndSettings()
    {
        var dir = MakeClient();
        var server = new ServerInfo { Ip = "127.0.0.1", Port = 2106 };
        GameClient.Launch(server, new Options { ClientDir = dir, Run64 = true, Language = "deu", FastStartUp = true, ForceWin7 = true });

        var args = Path.Combine(dir, "bin64", "args.txt");
        for (var i = 0; i < 50 && !File.Exists(args); i++) await Task.Delay(100);
        Assert.Equal("-ip:127.0.0.1 -port:2106 -lang:deu -noweb -nowebshop WIN7RTM", File.ReadAllText(args).Trim());
        Assert.True(GameClient.IsRunning());

        // There is no 32-bit client in this folder.
        var ex = Assert.Throws<FileNotFoundException>(() => GameClient.Launch(server, new Options { ClientDir = dir }));
        Assert.Contains("bin32", ex.Message);
    }

    [Fact]
    public async Task PingsOpenAndClosedPorts()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { Assert.True(await GameClient.PingAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 1500) >= 0); }
        finally { listener.Stop(); }
        Assert.Equal(-1, await GameClient.PingAsync("127.0.0.1", LocalWebsite.FreePort(), 1500));
    }

    [Fact]
    public async Task FetchesTheApiOrNull()
    {
        using var site = new LocalWebsite(new() { ["api.json"] = Encoding.UTF8.GetBytes("""{"online":3,"news":[{"title":"Hi"}]}""") });
        using (var doc = await GameClient.FetchApiAsync(site.Url + "api.json"))
            Assert.Equal(3, doc!.RootElement.GetProperty("online").GetInt32());
        Assert.Null(await GameClient.FetchApiAsync(site.Url + "missing.json"));
        Assert.Null(await GameClient.FetchApiAsync($"http://127.0.0.1:{LocalWebsite.FreePort()}/api.json"));
        Assert.Null(await GameClient.FetchApiAsync(" "));
    }
}
