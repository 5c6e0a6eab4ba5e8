using FenbeTro.Services;

namespace FenbeTro.Tests;

public class SettingsTests
{
    [Fact]
    public void ShippedServerJsonPointsAtThisMachine()
    {
        var server = ServerInfo.Load();
        Assert.Equal("127.0.0.1", server.Ip);
        Assert.Equal(2106, server.Port);
        Assert.Equal(7777, server.GamePort);
        Assert.StartsWith("http://localhost:8080/", server.Patch);
        Assert.StartsWith("http://localhost:8080/", server.Api);
    }

    [Fact]
    public void OptionsHaveDefaultsAndSurviveASave()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "settings.json");
        File.Delete(file);
        var fresh = Options.Load();
        Assert.Equal(("", "eng", false), (fresh.ClientDir, fresh.Language, fresh.Run64));

        new Options { ClientDir = "/games/aion", Run64 = true, Language = "deu", FastStartUp = true, ForceWin7 = true, MinimizeOnPlay = true }.Save();
        try
        {
            var back = Options.Load();
            Assert.Equal(("/games/aion", true, "deu", true, true, true),
                (back.ClientDir, back.Run64, back.Language, back.FastStartUp, back.ForceWin7, back.MinimizeOnPlay));
        }
        finally { File.Delete(file); }
    }
}
