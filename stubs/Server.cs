// Stand-in for the game server and its website, for trying the launcher on this machine.
// Run from the repository with `dotnet run stubs/Server.cs`. It accepts TCP connections on the
// login and game ports of src/server.json (127.0.0.1:2106 and :7777) and serves stubs/www at
// http://localhost:8080/; patch/manifest.json is built from the files under stubs/www/patch.
#:property PublishAot=false
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

const string Build = "12";
var www = Path.Combine(Here(), "www");
var patch = Path.Combine(www, "patch");

foreach (var port in new[] { 2106, 7777 })
{
    var tcp = new TcpListener(IPAddress.Loopback, port);
    tcp.Start();
    _ = Task.Run(async () => { while (true) (await tcp.AcceptTcpClientAsync()).Dispose(); });
}

var http = new HttpListener();
http.Prefixes.Add("http://localhost:8080/");
http.Start();
Console.WriteLine("Login 127.0.0.1:2106, game 127.0.0.1:7777, website http://localhost:8080/ (Ctrl+C stops)");
while (true)
{
    var ctx = await http.GetContextAsync();
    var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/');
    var file = Path.GetFullPath(Path.Combine(www, path));
    byte[]? body = null;
    if (path == "patch/manifest.json")
        body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = Build,
            files = Directory.GetFiles(patch, "*", SearchOption.AllDirectories).Order().Select(f => new
            {
                path = Path.GetRelativePath(patch, f).Replace('\\', '/'),
                size = new FileInfo(f).Length,
                md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
            }),
        });
    else if (File.Exists(file))
        body = File.ReadAllBytes(file);
    Console.WriteLine($"{ctx.Request.HttpMethod} /{path} {(body is null ? 404 : 200)}");
    ctx.Response.StatusCode = body is null ? 404 : 200;
    ctx.Response.ContentType = Path.GetExtension(path) switch { ".json" => "application/json", ".html" => "text/html", _ => "application/octet-stream" };
    if (body is not null) await ctx.Response.OutputStream.WriteAsync(body);
    ctx.Response.Close();
}

static string Here([CallerFilePath] string source = "") => Path.GetDirectoryName(source)!;
