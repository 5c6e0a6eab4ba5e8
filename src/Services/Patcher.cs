using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FenbeTro.Services;

/// <summary>manifest.json under the server's patch address: the build and the files it is made of.</summary>
public class PatchManifest
{
    public string Version { get; set; } = "";
    public List<PatchFile> Files { get; set; } = new();
}

/// <summary>One client file; Path is relative to the client folder and uses '/'.</summary>
public class PatchFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Md5 { get; set; } = "";
}

/// <summary>Index is 1-based; Done and Total count bytes over all files.</summary>
public record PatchProgress(int Index, int Count, string File, long Done, long Total, double BytesPerSec);

/// <summary>Brings a client folder up to the server's patch manifest.</summary>
public static class Patcher
{
    private static readonly HttpClient Http = new();

    private static string Url(string patch, string path) => patch.TrimEnd('/') + "/" + path;

    private static string Local(string dir, PatchFile f) => Path.Combine([dir, .. f.Path.Split('/')]);

    /// <summary>Throws when the server can't be reached or answers with an error.</summary>
    public static Task<PatchManifest?> FetchManifestAsync(string patch) =>
        Http.GetFromJsonAsync<PatchManifest>(Url(patch, "manifest.json"), ServerInfo.Json);

    /// <summary>The files that are missing, of another size or with another MD5, worked out off the UI thread.</summary>
    public static Task<List<PatchFile>> CompareAsync(string dir, PatchManifest manifest) => Task.Run(() =>
        manifest.Files.Where(f =>
        {
            var file = new FileInfo(Local(dir, f));
            if (!file.Exists || file.Length != f.Size) return true;
            using var s = file.OpenRead();
            return !Convert.ToHexString(MD5.HashData(s)).Equals(f.Md5, StringComparison.OrdinalIgnoreCase);
        }).ToList());

    /// <summary>
    /// Downloads each file next to its target and replaces the target only once the download is
    /// complete. A failed download throws.
    /// </summary>
    public static async Task DownloadAsync(string patch, string dir, List<PatchFile> files, IProgress<PatchProgress> progress)
    {
        long total = files.Sum(f => f.Size), done = 0;
        var sw = Stopwatch.StartNew();
        var buffer = new byte[81920];
        for (var i = 0; i < files.Count; i++)
        {
            var f = files[i];
            void Report() => progress.Report(new(i + 1, files.Count, f.Path, done, total, done / Math.Max(sw.Elapsed.TotalSeconds, 0.001)));
            var target = Local(dir, f);
            var part = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var response = await Http.GetAsync(Url(patch, f.Path), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(part);
                var reported = sw.ElapsedMilliseconds;
                int n;
                while ((n = await body.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                    // At most ten reports a second while the file comes in.
                    if (sw.ElapsedMilliseconds - reported >= 100) { reported = sw.ElapsedMilliseconds; Report(); }
                }
            }
            File.Move(part, target, true);
            Report();
        }
    }
}
