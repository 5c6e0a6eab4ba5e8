using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenbeTro.Services;

namespace FenbeTro.Tests;

public class PatcherTests
{
    private class Recorder : IProgress<PatchProgress>
    {
        public List<PatchProgress> Seen { get; } = new();
        public void Report(PatchProgress p) => Seen.Add(p);
    }

    private static readonly Dictionary<string, byte[]> Served = new()
    {
        ["data/items.pak"] = Encoding.UTF8.GetBytes("items, build 12"),
        ["data/world.pak"] = Encoding.UTF8.GetBytes("world, build 12"),
        ["l10n/eng/strings.pak"] = Encoding.UTF8.GetBytes("english strings"),
    };

    private static LocalWebsite Website(params string[] extra)
    {
        var files = Served.Select(f => new { path = f.Key, size = f.Value.Length, md5 = Convert.ToHexString(MD5.HashData(f.Value)) })
            .Concat(extra.Select(p => new { path = p, size = 1, md5 = "" }));
        var site = new Dictionary<string, byte[]>(Served.Select(f => KeyValuePair.Create("patch/" + f.Key, f.Value)))
        {
            ["patch/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version = "12", files }),
        };
        return new LocalWebsite(site);
    }

    private static string StaleClient()
    {
        var dir = Directory.CreateTempSubdirectory("client").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        Directory.CreateDirectory(Path.Combine(dir, "l10n", "eng"));
        File.WriteAllText(Path.Combine(dir, "data", "items.pak"), "items, build 11"); // same size, other MD5
        File.WriteAllText(Path.Combine(dir, "l10n", "eng", "strings.pak"), "english strings");
        return dir;
    }

    [Fact]
    public async Task BringsAStaleClientUpToDate()
    {
        using var site = Website();
        var dir = StaleClient();
        var manifest = await Patcher.FetchManifestAsync(site.Url + "patch");
        Assert.Equal("12", manifest!.Version);

        var changed = await Patcher.CompareAsync(dir, manifest);
        Assert.Equal(["data/items.pak", "data/world.pak"], changed.Select(f => f.Path));

        var progress = new Recorder();
        await Patcher.DownloadAsync(site.Url + "patch/", dir, changed, progress);
        Assert.Empty(await Patcher.CompareAsync(dir, manifest));
        Assert.Equal(Served["data/world.pak"], File.ReadAllBytes(Path.Combine(dir, "data", "world.pak")));
        Assert.Equal(Served["data/items.pak"], File.ReadAllBytes(Path.Combine(dir, "data", "items.pak")));
        var last = progress.Seen[^1];
        Assert.Equal((2, 2, 30L), (last.Index, last.Count, last.Total));
        Assert.Equal(last.Total, last.Done);
    }

    [Fact]
    public async Task FailsOnAMissingFileOrAnUnreachableServer()
    {
        using var site = Website("data/gone.pak");
        var dir = StaleClient();
        var manifest = await Patcher.FetchManifestAsync(site.Url + "patch");
        var changed = await Patcher.CompareAsync(dir, manifest!);
        await Assert.ThrowsAsync<HttpRequestException>(() => Patcher.DownloadAsync(site.Url + "patch", dir, changed, new Recorder()));
        Assert.False(File.Exists(Path.Combine(dir, "data", "gone.pak")));

        await Assert.ThrowsAsync<HttpRequestException>(() => Patcher.FetchManifestAsync($"http://127.0.0.1:{LocalWebsite.FreePort()}/patch"));
    }
}
