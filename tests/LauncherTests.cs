/*
 * Drives Updater and MainForm against an HttpListener on a free loopback port that serves the
 * in-memory files dictionary. Each test publishes a release with Release, then calls Run and
 * checks installed files, saved state and two lists. The asked list records every requested path,
 * and said collects status and error lines. Zip entries ending in .exe carry the stub game, so
 * launches can be observed through its args.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GoreLauncher;
using Xunit;

// Задачи лаунчера против HttpListener на 127.0.0.1. Данные — во временной папке, не у игрока.
public class LauncherTests : IDisposable
{
    static readonly string Data = Path.Combine(Path.GetTempPath(), "gore-launcher-tests");
    /// <summary>
    /// The test output folder is expected to hold Game.exe and GoreLauncher.exe; one test also
    /// writes launcher.json here.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Set before any test touches Updater, so Updater.Root lands under the temp folder.
    /// </summary>
    static LauncherTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); }

    readonly HttpListener http = new HttpListener();
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    readonly List<string> asked = new List<string>(), said = new List<string>();
    readonly string url;

    public LauncherTests()
    {
        // Checked before the delete below, so a Root outside the temp folder fails the test
        // instead of wiping player data.
        Assert.StartsWith(Data, Updater.Root);
        if (Directory.Exists(Data)) Directory.Delete(Data, true);
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port; the port is read and the TcpListener stopped so
        // HttpListener can bind to it.
        l.Start(); url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/"; l.Stop();
        http.Prefixes.Add(url);
        http.Start();
        http.BeginGetContext(Answer, null);
    }

    void Answer(IAsyncResult ar)
    {
        try
        {
            var c = http.EndGetContext(ar);
            // Re-arming before handling lets the next request be accepted while this one is
            // answered.
            http.BeginGetContext(Answer, null);
            // For example, /game.zip becomes game.zip, matching the keys in files.
            var path = c.Request.Url.AbsolutePath.TrimStart('/');
            lock (asked) asked.Add(path);
            byte[] body;
            // Unknown paths get a 404; the Errors test relies on this after clearing files.
            if (!files.TryGetValue(path, out body)) c.Response.StatusCode = 404;
            else c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
        catch { } // сервер уже закрыт
    }

    public void Dispose() { http.Close(); }

    static byte[] Zip(params string[] names)
    {
        var m = new MemoryStream();
        using (var z = new ZipArchive(m, ZipArchiveMode.Create))
            foreach (var n in names)
                using (var s = z.CreateEntry(n).Open())
                {
                    // Names ending in .exe get the stub game's bytes so the installed game can
                    // actually run; other entries hold their own name as text.
                    var b = n.EndsWith(".exe") ? File.ReadAllBytes(Path.Combine(Bin, "Game.exe")) : Encoding.UTF8.GetBytes(n);
                    s.Write(b, 0, b.Length);
                }
        // ToArray is called only after the archive is disposed, because the zip's central
        // directory is written at that point.
        return m.ToArray();
    }

    static string Sha(byte[] b) { return string.Concat(SHA256.Create().ComputeHash(b).Select(x => x.ToString("x2"))); }

    // Выкладывает релиз: zip и version.json с его SHA-256.
    void Release(string version, byte[] zip, string sha = null, string extra = "")
    {
        // Extra text is inserted raw just before the closing brace, so it must begin with a comma.
        files["game.zip"] = zip;
        sha = sha ?? Sha(zip);
        files["version.json"] = Encoding.UTF8.GetBytes("{\"version\": \"" + version + "\", \"zip\": \"" + url + "game.zip\", \"size\": " +
            zip.Length + ", \"sha256\": \"" + sha + "\", \"exe\": \"Game.exe\"" + extra + "}");
    }

    Updater Run(string manifest = "version.json")
    {
        var u = new Updater();
        // An address the new Updater already has is kept, so the manifest argument applies only
        // when none is set.
        if (u.State.ManifestUrl == null) u.State.ManifestUrl = url + manifest;
        u.Status += said.Add;
        u.Error += e => said.Add("error: " + e);
        // Run executes synchronously here, so results can be asserted as soon as it returns.
        u.Run();
        return u;
    }

    static void WaitFor(Func<bool> ok)
    {
        for (var sw = Stopwatch.StartNew(); !ok(); Thread.Sleep(100))
            Assert.True(sw.Elapsed.TotalSeconds < 30, "timed out");
    }

    [Fact]
    public void Window_ShowsSavedNotesAndModeThenRunsUpdater()
    {
        var saved = Path.Combine(Updater.Root, "launcher-state.json");
        new LocalState { Notes = "Patch one\nPatch two", Mode = "vr", Discord = "https://d.example" }.Save(saved);
        using (var form = new MainForm())
        {
            var all = new List<Control>();
            // Breadth-first walk over nested controls, needed because the radio buttons and link
            // sit inside the bottom panel.
            for (var q = new Queue<Control>(new[] { form }); q.Count > 0; )
                foreach (Control c in q.Dequeue().Controls) { all.Add(c); q.Enqueue(c); }
            Assert.Equal(new[] { "Patch one", "Patch two" }, all.OfType<TextBox>().Single().Lines);
            Assert.True(all.OfType<RadioButton>().Single(r => r.Text == "VR").Checked);
            form.Show();
            // Checked after Show because a control reports Visible as false while its form is
            // hidden.
            Assert.True(all.OfType<LinkLabel>().Single().Visible);
            // DoEvents pumps the BeginInvoke calls queued from the updater thread; the test waits
            // for the status shown when no manifest address is set.
            WaitFor(() => { Application.DoEvents(); return all.Any(c => c.Text == "No update server set yet (see README)."); });
            all.OfType<RadioButton>().Single(r => r.Text == "PC").Checked = true;
            Assert.Equal("pc", LocalState.Load(saved).Mode);
        }
    }

    [Fact]
    public void FirstInstall_LiftsWrapperDropsEscapesSavesVersionExeNotes()
    {
        // The archive has a wrapper folder and an entry escaping with ../; the asserts expect the
        // wrapper lifted and the escaping entry not written.
        Release("1.0", Zip("Wrap/Game.exe", "Wrap/data/a.txt", "../evil.txt"), null, ", \"notes\": \"Hi\", \"discord\": \"https://d.example\"");
        long got = 0;
        var u = new Updater();
        u.State.ManifestUrl = url + "version.json";
        // Only reports whose total equals the zip size are kept, so the download figure stays
        // apart from install file counts.
        u.Progress += (g, t, r) => { if (t == files["game.zip"].Length) got = g; };
        u.Run();

        Assert.True(u.Installed);
        Assert.Equal(files["game.zip"].Length, got);
        Assert.True(File.Exists(Path.Combine(Updater.GameDir, "data", "a.txt")));
        Assert.False(File.Exists(Path.Combine(Updater.Root, "evil.txt")));
        var saved = new Updater().State;
        Assert.Equal(new[] { "1.0", "Game.exe", "Hi", "https://d.example" }, new[] { saved.Version, saved.Exe, saved.Notes, saved.Discord });
    }

    [Fact]
    public void Update_ReplacesGame_SameOrOlderDownloadsNothing()
    {
        Release("1.0", Zip("Game.exe", "old.txt"));
        Run();
        // Отмена посреди распаковки: Game и версия остаются прежними
        Release("1.1", Zip("Game.exe", "new.txt"));
        var u = new Updater();
        // Cancelling on the Installing status stops the update mid-install; the next assert shows
        // 1.0 stays saved.
        u.Status += s => { if (s.StartsWith("Installing")) u.Cancel = true; };
        u.Run();
        Assert.Equal("1.0", new Updater().State.Version);
        // 1.2.10 must rank above 1.1 and, further down, above v1.2.9, which a plain text
        // comparison would get wrong.
        Release("1.2.10", Zip("Game.exe", "new.txt"));
        Run();
        Assert.True(File.Exists(Path.Combine(Updater.GameDir, "new.txt")));
        Assert.False(File.Exists(Path.Combine(Updater.GameDir, "old.txt")));

        // Cleared so the final assert sees only this run's requests.
        asked.Clear();
        Release("v1.2.9", Zip("Game.exe"));
        Run();
        Assert.Equal("Up to date - v1.2.10", said.Last());
        Assert.DoesNotContain("game.zip", asked);
    }

    [Fact]
    public void Moved_FollowsAndRemembersNewAddress()
    {
        Release("1.0", Zip("Game.exe"));
        files["old.json"] = Encoding.UTF8.GetBytes("{\"moved\": \"" + url + "version.json\"}");
        Assert.True(Run("old.json").Installed);
        Assert.Equal(url + "version.json", new Updater().State.ManifestUrl);
    }

    [Fact]
    public void LauncherJsonBesideExe_WinsOverSavedAddress()
    {
        Release("1.0", Zip("Game.exe"));
        File.WriteAllText(Path.Combine(Bin, "launcher.json"), "{\"manifestUrl\": \"" + url + "version.json\"}");
        // nowhere.json would return 404, so a successful install shows the launcher.json address
        // was used; the finally block keeps the file from reaching other tests.
        try { Assert.True(Run("nowhere.json").Installed); }
        finally { File.Delete(Path.Combine(Bin, "launcher.json")); }
    }

    [Fact]
    public void Play_StartsGameWithChosenMode()
    {
        Release("1.0", Zip("Game.exe"));
        var u = Run();
        var args = Path.Combine(Updater.GameDir, "args.txt");
        foreach (var m in new[] { "pc", "vr", null })
        {
            File.Delete(args);
            u.State.Mode = m;
            Assert.True(u.Launch());
            WaitFor(() => File.Exists(args));
            // A null mode must launch with no arguments at all.
            Assert.Equal(m == "pc" ? "-pc" : m == "vr" ? "-vr -screen-fullscreen 0 -screen-width 1280 -screen-height 720" : "", File.ReadAllText(args));
        }
    }

    [Fact]
    public void Errors_DamagedDownloadServerErrorGameRunning_GameStaysPlayable()
    {
        Release("1.0", Zip("Game.exe"));
        Run();
        Release("2.0", Zip("Game.exe"), new string('0', 64));
        Assert.True(Run().Installed);
        Assert.Equal("error: The download was damaged (checksum didn't match). Try again.", said.Last());
        Assert.Equal("1.0", new Updater().State.Version);

        files.Clear();
        Run();
        Assert.Equal("error: Couldn't check for updates (server said 404). You can still play.", said.Last());

        // «Игра» — копия sleep под именем из состояния
        Release("2.0", Zip("Game.exe"));
        var u = new Updater();
        u.State.Exe = "sleeper.exe";
        u.SaveState();
        File.Copy("/bin/sleep", Path.Combine(Updater.GameDir, "sleeper.exe"));
        using (var game = Process.Start(Path.Combine(Updater.GameDir, "sleeper.exe"), "30"))
        {
            // Run starts only after GameRunning sees the process, so the update meets a running
            // game.
            WaitFor(u.GameRunning);
            Run();
            game.Kill();
        }
        Assert.Equal("error: Close the game first - an update is waiting (restart the launcher).", said.Last());
    }

    [Fact]
    public void SelfUpdate_StampedAddress_ScriptReplacesExeAndStartsIt()
    {
        var dir = Path.Combine(Data, "app");
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "GoreLauncher.exe");
        File.Copy(Path.Combine(Bin, "GoreLauncher.exe"), exe);
        // The copy starts with an empty data folder and no launcher.json, so only the address
        // appended here can lead it to the server.
        File.AppendAllText(exe, Updater.StampMark + url + "version.json");
        // Новый «лаунчер» — заглушка игры: запустившись, она оставит args.txt
        files["new.exe"] = File.ReadAllBytes(Path.Combine(Bin, "Game.exe"));
        var launcherKey = ", \"launcher\": {\"version\": \"9.0\", \"url\": \"" + url + "new.exe\", \"sha256\": \"";
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + start.EnvironmentVariables["PATH"];

        // Exe с чужой суммой не ставится: лаунчер остаётся и ставит игру
        Release("1.0", Zip("Game.exe"), null, launcherKey + new string('0', 64) + "\"}");
        using (var launcher = Process.Start(start))
        {
            WaitFor(() => File.Exists(Path.Combine(Updater.GameDir, "Game.exe")));
            launcher.Kill();
        }
        // No .new file beside the exe shows that the download with the wrong checksum was not
        // staged.
        Assert.False(File.Exists(exe + ".new"));

        // Uppercase hex checks that the checksum comparison ignores case.
        Release("1.0", Zip("Game.exe"), null, launcherKey + Sha(files["new.exe"]).ToUpper() + "\"}");
        using (var launcher = Process.Start(start))
        {
            WaitFor(() => launcher.HasExited);
            // The stub writes args.txt next to itself, so its appearance in dir shows the replaced
            // exe was started.
            WaitFor(() => File.Exists(Path.Combine(dir, "args.txt")));
        }
        Assert.Equal(files["new.exe"], File.ReadAllBytes(exe));
    }

    [Fact]
    public void Ver_ComparesNumbersNotText()
    {
        // A leading v or V is ignored, missing parts count as zero, and null compared with x gives
        // 0.
        Assert.True(Ver.Compare("1.2.10", "v1.2.9") > 0);
        Assert.True(Ver.Compare("1.0", "1.0.1") < 0);
        Assert.Equal(0, Ver.Compare("V1.0.0", "1"));
        Assert.Equal(0, Ver.Compare(null, "x"));
    }
}
