/*
 * Holds the launcher window's view model and the item types it displays. MainViewModel loads
 * server info and options when constructed, then runs three flows side by side. A two-second timer
 * re-derives the play state from whether the client folder is valid and the game is running. A
 * loop pings the login and game ports every ten seconds and refreshes news and the player count
 * every third pass. An update check also runs at startup. Play runs the update check before
 * launching. The in-flight states Checking, Updating and Launching keep UpdateState from
 * overwriting them. Settings are edited in shadow S* fields and copied into Options only on save.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FenbeTro.Services;

namespace FenbeTro;

/// <summary>
/// One entry read from the API's news array. Url is either the site root joined to the item's path
/// or, when the item has no url, the website itself.
/// </summary>
public class NewsItem
{
    public string? Title { get; init; }
    public string? Date { get; init; }
    public string? Excerpt { get; init; }
    public string? Url { get; init; }
}

/// <summary>
/// Online is tri-state: null means no ping result yet and shows as "Checking". Text and Brush
/// derive from Online, and PingText from Online and Ping.
/// </summary>
public class ServerStatus : Observable
{
    public string Label { get; init; } = "";

    private bool? online;
    public bool? Online
    {
        get => online;
        set { if (Set(ref online, value)) { Raise(nameof(Text)); Raise(nameof(Brush)); } }
    }

    /// <summary>
    /// Starts at -1, meaning no reply. PingText shows a number only when Online is true and Ping is
    /// positive; for example, 42 gives "42 ms".
    /// </summary>
    private int ping = -1;
    public int Ping { get => ping; set { if (Set(ref ping, value)) Raise(nameof(PingText)); } }

    public string Text => Online switch { true => "Online", false => "Offline", _ => "Checking" };
    public string PingText => Online == true && Ping > 0 ? Ping + " ms" : "—";
    /// <summary>
    /// A new brush is built on every read, with one colour for each Online state.
    /// </summary>
    public SolidColorBrush Brush => new(Online switch
    {
        true => Color.FromRgb(52, 211, 153),
        false => Color.FromRgb(248, 113, 113),
        _ => Color.FromRgb(148, 163, 184),
    });
}

public class MainViewModel : Observable
{
    public ServerInfo Server { get; }
    public ServerStatus Login { get; } = new() { Label = "LOGIN SERVER" };
    public ServerStatus Game { get; } = new() { Label = "GAME SERVER" };
    public System.Collections.ObjectModel.ObservableCollection<NewsItem> News { get; } = new();

    private int? players;
    public int? Players { get => players; set { if (Set(ref players, value)) Raise(nameof(PlayersText)); } }
    public string PlayersText => Players?.ToString() ?? "—";

    private bool newsEmpty = true;
    public bool NewsEmpty { get => newsEmpty; set => Set(ref newsEmpty, value); }

    public Options Options { get; private set; }
    public ICommand PlayCmd { get; }
    public ICommand OpenUrlCmd { get; }
    public ICommand BrowseCmd { get; }
    public ICommand SaveSettingsCmd { get; }
    public ICommand OpenSettingsCmd { get; }
    public ICommand CloseSettingsCmd { get; }

    private PlayState state;
    private double updateProgress;
    private bool updateBusy;
    private bool updating;
    /// <summary>
    /// A real change refreshes both button texts and asks WPF to re-query CanExecute, because
    /// whether PlayCmd is enabled depends on State.
    /// </summary>
    public PlayState State
    {
        get => state;
        set
        {
            if (Set(ref state, value))
            {
                Raise(nameof(PlayText));
                Raise(nameof(PlaySub));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string PlayText => State switch
    {
        PlayState.Checking => "CHECKING",
        PlayState.Updating => "UPDATING",
        PlayState.Launching => "LAUNCHING",
        PlayState.Running => "IN GAME",
        PlayState.NoClient => "SELECT CLIENT",
        _ => "PLAY",
    };

    /// <summary>
    /// In Ready, shows the server name and IP unless the game-port ping has failed. While Updating,
    /// it shows the live progress line from UpdateSub.
    /// </summary>
    public string PlaySub => State switch
    {
        PlayState.Checking => "Comparing client with server...",
        PlayState.Updating => UpdateSub,
        PlayState.Launching => "Starting Aion...",
        PlayState.Running => "Aion client is running",
        PlayState.NoClient => "No client folder set",
        _ => Game.Online == false ? "Game server is offline" : Server.Name + " · " + Server.Ip,
    };

    private string message = "";
    public string Message { get => message; set => Set(ref message, value); }

    private string updateText = "";
    public string UpdateText { get => updateText; set => Set(ref updateText, value); }

    public double UpdateProgress { get => updateProgress; set => Set(ref updateProgress, value); }
    public bool UpdateBusy { get => updateBusy; set => Set(ref updateBusy, value); }

    private string updateSub = "";
    public string UpdateSub { get => updateSub; set { if (Set(ref updateSub, value)) Raise(nameof(PlaySub)); } }

    public event Action? Launched;

    /// <summary>
    /// Uses binary units, where 1 &lt;&lt; 30 is a GB and 1 &lt;&lt; 20 is an MB. For example,
    /// 1610612736 bytes gives "1.5 GB" and 5242880 gives "5.0 MB"; anything under 1 GB is shown in
    /// MB.
    /// </summary>
    private static string FormatSize(double bytes) => bytes >= 1 << 30
        ? (bytes / (1 << 30)).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
        : (bytes / (1 << 20)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>Checks (and, when asked, downloads) files flagged for update. Returns true when play may go ahead.</summary>
    private async Task<bool> UpdateAsync()
    {
        // Returns true (play may go ahead) without checking if a check is already running, no
        // patch URL is set, or the client folder is invalid. The updating flag stops the startup,
        // Play and Save checks from overlapping.
        if (updating || string.IsNullOrWhiteSpace(Server.Patch) || !GameClient.IsValidClient(Options.ClientDir)) return true;
        updating = true;
        // Remembered so the finally block can put back the state that was active when the check
        // began.
        var before = State;
        try
        {
            State = PlayState.Checking;
            PatchManifest? manifest;
            try { manifest = await Patcher.FetchManifestAsync(Server.Patch); }
            catch { UpdateText = "Couldn't check for updates (website offline?)"; return true; } // don't block on a dead server
            // A missing or empty manifest counts as nothing to update.
            if (manifest == null || manifest.Files.Count == 0) { UpdateText = ""; return true; }

            var changed = await Patcher.CompareAsync(Options.ClientDir, manifest);
            if (changed.Count == 0) { UpdateText = "✔ Client is up to date · build " + manifest.Version; return true; }
            var size = changed.Sum(f => f.Size);
            // Files can't be replaced while the game runs, so the pending size is reported and
            // play is refused.
            if (GameClient.IsRunning())
            {
                UpdateText = $"{changed.Count} {(changed.Count == 1 ? "file" : "files")} to update ({FormatSize(size)}) – close the game to update";
                return false;
            }

            State = PlayState.Updating; UpdateBusy = true; UpdateProgress = 0;
            UpdateSub = "0% · " + FormatSize(size);
            UpdateText = $"Downloading build {manifest.Version}: {changed.Count} {(changed.Count == 1 ? "file" : "files")} · {FormatSize(size)}";
            // Progress<T> posts its callback to the context captured when it was created, so these
            // bindings update on that thread. For example, Done 25 MB of Total 100 MB gives 0.25,
            // shown as "25%"; a total of zero reports 1.
            var prog = new Progress<PatchProgress>(p =>
            {
                UpdateProgress = p.Total == 0 ? 1 : (double)p.Done / p.Total;
                UpdateText = $"Downloading {p.Index}/{p.Count} · {Path.GetFileName(p.File)}";
                UpdateSub = $"{UpdateProgress.ToString("0%", CultureInfo.InvariantCulture)} · {FormatSize(p.Done)} / {FormatSize(p.Total)} · {FormatSize(p.BytesPerSec)}/s";
            });
            await Patcher.DownloadAsync(Server.Patch, Options.ClientDir, changed, prog);
            UpdateProgress = 1;
            UpdateText = "✔ Updated to build " + manifest.Version;
            return true;
        }
        catch (Exception ex)
        {
            // Failures in compare or download end up here. Returning false keeps Play from
            // launching a partly updated client.
            Message = "Update failed: " + ex.Message;
            UpdateText = "";
            return false;
        }
        finally
        {
            UpdateBusy = false; updating = false;
            // Together with the next line, this ensures no in-flight state survives. UpdateState
            // skips in-flight states, so only then can it derive Ready, Running or NoClient.
            State = before == PlayState.Launching ? PlayState.Ready : before; // gone mid-update → back to PLAY
            if (State is PlayState.Checking or PlayState.Updating) State = PlayState.Ready;
            UpdateState();
        }
    }

    private async Task PlayAsync()
    {
        // With no valid client, Play opens the settings flyout, loaded with the saved values,
        // instead of launching.
        if (State == PlayState.NoClient) { LoadSettingsFields(); SettingsOpen = true; return; }
        Message = "";
        if (!await UpdateAsync()) return; // don't start a client that can't log in (and keep the Play button looking like itself)
        State = PlayState.Launching;
        try
        {
            GameClient.Launch(Server, Options);
            Launched?.Invoke();
            // Holding Launching for four seconds keeps Play disabled while the game starts.
            // Afterwards, UpdateState can detect the running process.
            await Task.Delay(4000);
        }
        catch (Exception ex) { Message = ex.Message; }
        State = PlayState.Ready;
        UpdateState();
    }

    private static void Open(string? url)
    {
        // Shell execute lets the OS open the target with its default handler. Any failure is
        // ignored, and OpenUrlCmd already refuses blank values.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url!) { UseShellExecute = true }); }
        catch { }
    }

    // ----- Settings flyout -----
    private bool settingsOpen;
    public bool SettingsOpen { get => settingsOpen; set => Set(ref settingsOpen, value); }

    /// <summary>
    /// A real change rebuilds Languages and re-evaluates SDirValid, so the flyout reacts before
    /// anything is saved.
    /// </summary>
    private string? sDir; public string? SDir { get => sDir; set { if (Set(ref sDir, value)) { RefreshLanguages(); Raise(nameof(SDirValid)); } } }
    public bool SDirValid => GameClient.IsValidClient(SDir!);
    private bool s64; public bool S64 { get => s64; set => Set(ref s64, value); }
    private string? sLang; public string? SLang { get => sLang; set => Set(ref sLang, value); }

    /// <summary>Languages the selected folder supports, so the dropdown always matches the client.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> Languages { get; } = new();
    private bool sFast; public bool SFast { get => sFast; set => Set(ref sFast, value); }
    private bool sWin7; public bool SWin7 { get => sWin7; set => Set(ref sWin7, value); }
    private bool sMin; public bool SMin { get => sMin; set => Set(ref sMin, value); }

    /// <summary>
    /// Copies the saved Options into the flyout fields, discarding unsaved edits. The explicit
    /// RefreshLanguages call covers the case where SDir did not change, because the SDir setter
    /// only refreshes on a change. The language falls back to the first one found, then to "eng".
    /// </summary>
    private void LoadSettingsFields()
    {
        SDir = Options.ClientDir; S64 = Options.Run64; SFast = Options.FastStartUp;
        SWin7 = Options.ForceWin7; SMin = Options.MinimizeOnPlay;
        RefreshLanguages();
        SLang = Languages.Contains(Options.Language) ? Options.Language : Languages.FirstOrDefault() ?? "eng";
    }

    /// <summary>
    /// Keeps the current selection if the folder still offers it, otherwise picks "eng" if present,
    /// otherwise the first entry. The list is never left empty. For example, a folder offering only
    /// fra and ger, with SLang "eng", ends at "fra".
    /// </summary>
    private void RefreshLanguages()
    {
        var keep = SLang;
        Languages.Clear();
        var found = GameClient.IsValidClient(SDir!) ? GameClient.Languages(SDir!) : new() { "eng" };
        foreach (var l in found) Languages.Add(l);
        if (Languages.Count == 0) Languages.Add("eng");
        SLang = keep is not null && Languages.Contains(keep) ? keep : (Languages.Contains("eng") ? "eng" : Languages[0]);
    }

    private void Browse()
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Select the Aion client folder (the one containing bin32 / bin64)" };
        // The dialog starts in the current folder only if that folder exists.
        if (Directory.Exists(SDir)) d.InitialDirectory = SDir;
        if (d.ShowDialog() == true) SDir = d.FolderName;
    }

    /// <summary>
    /// Writes the shadow fields into Options and saves them. Even if saving fails, the new values
    /// stay in memory, the flyout closes and the state is re-derived.
    /// </summary>
    private void SaveSettings()
    {
        Options.ClientDir = SDir ?? "";
        Options.Run64 = S64;
        Options.Language = SLang ?? "eng";
        Options.FastStartUp = SFast;
        Options.ForceWin7 = SWin7;
        Options.MinimizeOnPlay = SMin;
        try { Options.Save(); Message = ""; }
        catch (Exception ex) { Message = "Couldn't save settings: " + ex.Message; }
        Raise(nameof(ClientInfo));
        SettingsOpen = false;
        UpdateState();
        _ = UpdateAsync();   // changing the client folder/version → look for updates right away
    }

    public string ClientInfo =>
        GameClient.IsValidClient(Options.ClientDir)
            ? $"{ShortPath(Options.ClientDir)}  ·  {(Options.Run64 ? "64-bit" : "32-bit")}  ·  {Options.Language.ToUpperInvariant()}"
            : "No client folder selected";

    /// <summary>
    /// Paths with more than two backslash-separated parts keep only the last two; for example,
    /// C:\Games\Client\ becomes …\Games\Client. Shorter paths are returned unchanged.
    /// </summary>
    private static string ShortPath(string p) => p.TrimEnd('\\').Split('\\').Length > 2 ? "…\\" + string.Join("\\", p.TrimEnd('\\').Split('\\').TakeLast(2)) : p;

    // ----- Data loading -----
    public MainViewModel()
    {
        // Server and Options must be loaded first, because LoadSettingsFields, the commands and
        // UpdateState all read them.
        Server = ServerInfo.Load();
        Options = Options.Load();
        LoadSettingsFields();

        // Enabled only in Ready or NoClient. The re-query in the State setter keeps the button in
        // step.
        PlayCmd = new RelayCommand(_ => _ = PlayAsync(), _ => State is PlayState.Ready or PlayState.NoClient);
        OpenUrlCmd = new RelayCommand(u => Open(u as string), u => !string.IsNullOrWhiteSpace(u as string));
        BrowseCmd = new RelayCommand(_ => Browse());
        SaveSettingsCmd = new RelayCommand(_ => SaveSettings());
        OpenSettingsCmd = new RelayCommand(_ => { LoadSettingsFields(); SettingsOpen = true; });
        CloseSettingsCmd = new RelayCommand(_ => SettingsOpen = false);

        UpdateState();
        // Keep PLAY in sync with whether the client is actually running (detects it closing).
        var gameWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        gameWatch.Tick += (_, _) => UpdateState();
        gameWatch.Start();
        // Both tasks start without being awaited. The status loop never ends, so it runs for the
        // life of the view model.
        _ = StatusLoopAsync();
        _ = UpdateAsync();
    }

    /// <summary>
    /// Derives NoClient, Running or Ready from the folder check and the process check, but leaves
    /// in-flight states alone so the timer can't override a check or launch. PlaySub is raised
    /// every time because its Ready text depends on Game.Online, which changes without notifying
    /// this object.
    /// </summary>
    private void UpdateState()
    {
        if (State is PlayState.Launching or PlayState.Updating or PlayState.Checking) return; // in-flight states win
        if (!GameClient.IsValidClient(Options.ClientDir)) State = PlayState.NoClient;
        else State = GameClient.IsRunning() ? PlayState.Running : PlayState.Ready;
        Raise(nameof(PlaySub));
    }

    private async Task StatusLoopAsync()
    {
        var tick = 0;
        while (true)
        {
            // Both pings start before either is awaited, so they run at the same time, each with a
            // 1500 ms timeout. A negative result is treated as offline.
            var loginTask = GameClient.PingAsync(Server.Ip, Server.Port, 1500);
            var gameTask = GameClient.PingAsync(Server.Ip, Server.GamePort, 1500);
            var (login, game) = (await loginTask, await gameTask);
            Login.Online = login >= 0;
            Login.Ping = login;
            Game.Online = game >= 0;
            Game.Ping = game;

            // True on ticks 0, 3, 6 and so on, so news is also fetched on the very first pass.
            if (tick++ % 3 == 0)   // news/players every ~30s
            {
                // A malformed reply (a news item without a title, "news" not an array) must not end
                // the loop: the rest of it is skipped, and what was read before the error stays.
                try
                {
                    using var doc = await GameClient.FetchApiAsync(Server.Api);
                    if (doc is not null)
                    {
                        var root = doc.RootElement;
                        // A missing or non-numeric "online" value resets the count to null, which
                        // shows as a dash.
                        Players = root.TryGetProperty("online", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.Number ? o.GetInt32() : null;
                        if (root.TryGetProperty("news", out var n))
                        {
                            // The list is cleared only when the reply has a "news" property;
                            // without it, the previous items stay.
                            News.Clear();
                            // When Website is null, baseUrl is just "/", so item urls become
                            // root-relative.
                            var baseUrl = Server.Website?.TrimEnd('/') + "/";
                            foreach (var a in n.EnumerateArray())
                                News.Add(new NewsItem
                                {
                                    Title = a.GetProperty("title").GetString(),
                                    Date = a.TryGetProperty("date", out var d) ? d.GetString() : "",
                                    Excerpt = a.TryGetProperty("excerpt", out var e) ? e.GetString() : "",
                                    Url = a.TryGetProperty("url", out var u) ? baseUrl + u.GetString() : Server.Website,
                                });
                        }
                    }
                }
                catch { }
                // Runs after the try, so the empty-state flag stays correct even after a failed
                // fetch.
                NewsEmpty = News.Count == 0;
            }
            await Task.Delay(TimeSpan.FromSeconds(10));
        }
    }
}
