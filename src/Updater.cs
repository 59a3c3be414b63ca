/*
 * Checks for updates and installs the game and the launcher, then starts the game. Run is the main
 * path. It picks the manifest address, fetches the manifest (following one Moved redirect) and
 * copies notes and the Discord value into the saved state. Next it either replaces the launcher
 * through a batch script or downloads the game zip, checks its SHA-256, unpacks it into a staging
 * folder and swaps that folder in for Game. The UI gets Status, Progress, Error, Done and
 * Restarting events. The Cancel flag is read between download chunks and zip entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GoreLauncher
{
    // Что и куда качать, как подтверждать, что файл целый, и как обновляется сам лаунчер.
    public class Updater
    {
        public const string DefaultManifestUrl = "";

        /// <summary>
        /// Loaded once when the object is built. Run changes Version, Exe, ManifestUrl, Notes and
        /// Discord here, and SaveState writes them back to launcher-state.json.
        /// </summary>
        public LocalState State = LocalState.Load(StatePath);
        public Manifest Remote;
        /// <summary>
        /// Volatile because another thread sets it while Run is inside the download or unpack
        /// loops. Returning on cancel raises neither Done nor Error.
        /// </summary>
        public volatile bool Cancel;

        // Всё лежит в AppData\Local.
        public static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoreExtraction");
        public static readonly string GameDir = Path.Combine(Root, "Game");
        private static readonly string StatePath = Path.Combine(Root, "launcher-state.json");
        private static readonly string DownloadDir = Path.Combine(Root, "download");

        public const string AppVersion = "1.0.0";
        public const string StampMark = "#GORE-MANIFEST#";

        public event Action<string> Status;
        public event Action<long, long, double> Progress;
        public event Action<string> Error;
        public event Action Done;
        public event Action Restarting;

        // Игра лежит в папке Game.
        public string GameExe
        {
            get
            {
                // Prefers the exe name the manifest supplied. If that file is missing, it takes
                // the first .exe in Game that is not UnityCrashHandler. If the folder is missing
                // or cannot be listed, the result is null, and Installed becomes false.
                var name = !string.IsNullOrEmpty(State.Exe) ? State.Exe : "gore extraction.exe";
                var path = Path.Combine(GameDir, name);
                if (File.Exists(path)) return path;
                try
                {
                    return Directory.Exists(GameDir)
                        ? Directory.GetFiles(GameDir, "*.exe").FirstOrDefault(f => !Path.GetFileName(f).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
                        : null;
                }
                catch { return null; }
            }
        }
        public bool Installed { get { return GameExe != null; } }

        public void SaveState() { State.Save(StatePath); }

        // Адрес манифеста: сначала из launcher.json рядом с лаунчером,
        // иначе — записанный у игрока, иначе — прошитый в хвост exe.
        private string ManifestUrl()
        {
            try
            {
                var beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json");
                if (File.Exists(beside))
                {
                    var c = LocalState.Load(beside);
                    if (!string.IsNullOrWhiteSpace(c.ManifestUrl)) return c.ManifestUrl.Trim();
                }
            }
            catch { }

            // Only used when no launcher.json beside the exe gives an address. A Moved redirect in
            // Run writes this value.
            if (!string.IsNullOrWhiteSpace(State.ManifestUrl)) return State.ManifestUrl.Trim();

            var stamped = StampedUrl();
            if (!string.IsNullOrWhiteSpace(stamped)) return stamped;

            return ""; // ничего не знаем - честно скажем, что пока не настроено
        }

        // Адрес, прошитый в сам exe после метки StampMark.
        // Лежит в последних байтах: читаем 2 КБ с хвоста, а не весь exe.
        private static string StampedUrl()
        {
            try
            {
                using (var f = File.OpenRead(System.Reflection.Assembly.GetEntryAssembly().Location))
                {
                    // Reads only the last 2048 bytes of the file, or the whole file if it is
                    // shorter. The last occurrence of StampMark wins, and trailing NUL, space and
                    // newline characters are trimmed from the text after it.
                    int tail = (int)Math.Min(2048, f.Length);
                    f.Seek(-tail, SeekOrigin.End);
                    var buf = new byte[tail];
                    f.Read(buf, 0, tail);
                    var text = Encoding.UTF8.GetString(buf);
                    int i = text.LastIndexOf(StampMark, StringComparison.Ordinal);
                    if (i < 0) return null;
                    return text.Substring(i + StampMark.Length).Trim('\0', ' ', '\r', '\n');
                }
            }
            catch { return null; }
        }

        public void Run()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // старый .NET сам TLS 1.2 не включает

                var url = ManifestUrl();
                if (string.IsNullOrWhiteSpace(url)) { Error?.Invoke("No update server set yet (see README)."); Done?.Invoke(); return; }

                Status?.Invoke("Checking for updates...");
                Remote = FetchManifest(url);

                // Переезд: старый манифест объявляет свой новый адрес
                if (!string.IsNullOrWhiteSpace(Remote.Moved) && Remote.Moved.Trim() != url)
                {
                    // Saved before the second fetch so that later runs go straight to the new
                    // address even if this fetch throws. A Moved in the second manifest is not
                    // followed.
                    State.ManifestUrl = Remote.Moved.Trim();
                    SaveState();
                    Remote = FetchManifest(State.ManifestUrl);
                }

                // Текст истории обновляется отдельно от самих файлов: его можно поправить без переиздания игры
                if (Remote.Notes != null) State.Notes = Remote.Notes;
                // Discord is cleared when the manifest omits it, while Notes keep their old text
                // when the manifest has none. The SaveState below stores these before any early
                // return. Next, a newer launcher is handled first. If UpdateLauncher returns true,
                // Run stops without Done because the process is about to be replaced. If it
                // returns false, the game check continues.
                State.Discord = Remote.Discord ?? "";
                SaveState();

                // Сначала сам лаунчер: его обновление идёт раньше игры
                if (Remote.Launcher != null && !string.IsNullOrWhiteSpace(Remote.Launcher.Url) &&
                    Ver.Compare(Remote.Launcher.Version, AppVersion) > 0 && UpdateLauncher(Remote.Launcher)) return;

                // Уже стоит и версия та же (или древнее) — качать нечего
                if (Installed && Ver.Compare(Remote.Version, State.Version) <= 0)
                {
                    // Reached when installed and the remote version is not newer. For example,
                    // remote "1.2" against a stored "v1.2.0" compares equal.
                    Status?.Invoke("Up to date - v" + State.Version);
                    Done?.Invoke();
                    return;
                }

                if (string.IsNullOrWhiteSpace(Remote.Zip)) { Error?.Invoke("version.json has no \"zip\" address."); Done?.Invoke(); return; }
                // Checked before touching files because Install renames the whole Game folder,
                // which a running game would block.
                if (GameRunning()) { Error?.Invoke("Close the game first - an update is waiting (restart the launcher)."); Done?.Invoke(); return; }

                Directory.CreateDirectory(DownloadDir);
                // Also removes a partial zip left by a cancelled earlier run.
                foreach (var old in Directory.GetFiles(DownloadDir)) TryDelete(old); // старые архивы — на помойку
                // For example, version "1.2 beta" gives "GoreExtraction-1.2_beta.zip".
                var zipPath = Path.Combine(DownloadDir, "GoreExtraction-" + SanitizeFile(Remote.Version) + ".zip");

                Status?.Invoke((Installed ? "Downloading update v" : "Downloading the game v") + Remote.Version + "...");
                Download(Remote.Zip, zipPath, Remote.Size);
                if (Cancel) return;

                if (!string.IsNullOrWhiteSpace(Remote.Sha256))
                {
                    Status?.Invoke("Checking the download...");
                    // Resets the progress display while the hash is computed, since hashing
                    // reports no progress.
                    Progress?.Invoke(0, 0, 0);
                    if (!SumMatches(zipPath, Remote.Sha256))
                    {
                        TryDelete(zipPath);
                        Error?.Invoke("The download was damaged (checksum didn't match). Try again.");
                        Done?.Invoke();
                        return;
                    }
                }

                Status?.Invoke("Installing v" + Remote.Version + "...");
                Install(zipPath);
                if (Cancel) return; // отменили посреди распаковки — версию не пишем
                TryDelete(zipPath); // получилось — архив больше не нужен

                // Written only after Install has swapped folders without throwing. An exception
                // skips this, so the next run sees the old version and downloads again.
                State.Version = Remote.Version;
                if (!string.IsNullOrWhiteSpace(Remote.Exe)) State.Exe = Remote.Exe.Trim();
                SaveState();
                Status?.Invoke("Updated to v" + State.Version);
                Done?.Invoke();
            }
            catch (Exception ex)
            {
                // Wording depends on whether a playable copy already exists.
                Error?.Invoke(Installed
                    ? "Couldn't check for updates (" + Short(ex) + "). You can still play."
                    : "Couldn't download the game: " + Short(ex));
                Done?.Invoke();
            }
        }

        // --- Манифест с сервера.

        private Manifest FetchManifest(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // Манифест в UTF-8: в тексте бывают буквы не из ASCII.
                wc.Encoding = Encoding.UTF8;
                // Appends a ticks parameter so that caches return a fresh manifest. For example,
                // "x/version.json?a=1" becomes "x/version.json?a=1&t=…".
                var sep = url.Contains("?") ? "&" : "?";
                return Manifest.Parse(wc.DownloadString(url + sep + "t=" + DateTime.UtcNow.Ticks)); // обходим кэш
            }
        }

        private void Download(string url, string path, long sizeHint)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "GoreExtractionLauncher/" + AppVersion;
            req.AutomaticDecompression = DecompressionMethods.None;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var net = resp.GetResponseStream())
            using (var fs = File.Create(path))
            {
                // Falls back to the manifest size when the server sends no Content-Length. For the
                // launcher download the hint is 0, so the total can be 0 here.
                var total = resp.ContentLength > 0 ? resp.ContentLength : sizeHint;
                var buf = new byte[65536];
                long got = 0, lastGot = 0;
                var sw = Stopwatch.StartNew();
                double lastT = 0, rate = 0;
                int n;
                while ((n = net.Read(buf, 0, buf.Length)) > 0)
                {
                    if (Cancel) return;
                    fs.Write(buf, 0, n);
                    got += n;

                    var t = sw.Elapsed.TotalSeconds;
                    // Reports at most every 0.25 s. The first rate is the raw speed. After that it
                    // blends in 30% of the new speed, so 100 KB/s followed by a 200 KB/s sample
                    // shows 130.
                    if (t - lastT >= 0.25)
                    {
                        var inst = (got - lastGot) / (t - lastT);
                        rate = rate <= 0 ? inst : rate * 0.7 + inst * 0.3; // сглаженная скорость, чтобы цифра не прыгала
                        lastT = t; lastGot = got;
                        Progress?.Invoke(got, total, rate);
                    }
                }
                // When the total was unknown, reports the byte count as the total so the display
                // ends full.
                Progress?.Invoke(got, total > 0 ? total : got, rate);
            }
        }

        // --- Установка: распаковываем в соседнюю папку, затем подменяем ею Game.

        private void Install(string zipPath)
        {
            // Staging and backup folders sit beside Game. Leftovers from an interrupted install
            // are removed first.
            var stage = GameDir + ".new";
            var old = GameDir + ".old";
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            if (Directory.Exists(old)) Directory.Delete(old, true);
            Directory.CreateDirectory(stage);

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                int done = 0, total = zip.Entries.Count;
                // The trailing separator makes the prefix test below reject entries that resolve
                // to the parent or to a sibling such as "Game.new2".
                var root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
                foreach (var e in zip.Entries)
                {
                    if (Cancel) return;
                    var target = Path.GetFullPath(Path.Combine(stage, e.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // файл пытался выйти за пределы папки - выкидываем
                    // Directory entries in a zip have an empty Name. File entries get their parent
                    // folder created first, and existing files are overwritten.
                    if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(target); // запись-папка
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target, true); }
                    done++;
                    // Progress here counts entries, not bytes: every 20th entry and the last one.
                    if (done % 20 == 0 || done == total) Progress?.Invoke(done, total, 0);
                }
            }

            // Игру часто пакуют с обёрткой: архив, внутри папка, а в ней «все файлы». Не складываем обёртку — перекладываем её содержимое наверх.
            var top = Directory.GetDirectories(stage);
            // The single inner folder cannot be moved onto its own parent. It goes out to
            // Game.tmp, the staging folder is deleted, and Game.tmp is renamed to staging. For
            // example, a zip holding only "Gore/…" ends up with Gore's contents at the top.
            if (Directory.GetFiles(stage).Length == 0 && top.Length == 1)
            {
                var inner = top[0];
                var tmp = GameDir + ".tmp";
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.Move(inner, tmp);
                Directory.Delete(stage, true);
                Directory.Move(tmp, stage);
            }

            // The swap uses two renames so that Game stays whole until the new folder is complete.
            if (Directory.Exists(GameDir)) Directory.Move(GameDir, old);
            Directory.Move(stage, GameDir);
            try { if (Directory.Exists(old)) Directory.Delete(old, true); } catch { /* старая папка занята — удалится при следующей установке */ }
        }

        // --- Сам себя: пока лаунчер запущен, заменить свой же exe нельзя, поэтому заменяем через bat после выхода.

        private bool UpdateLauncher(LauncherInfo info)
        {
            try
            {
                var self = System.Reflection.Assembly.GetEntryAssembly().Location;
                var tmp = self + ".new";
                Status?.Invoke("Updating the launcher to v" + info.Version + "...");
                // A size hint of 0 means the total shown comes only from the server's
                // Content-Length.
                Download(info.Url, tmp, 0);
                if (Cancel) return true;
                if (!string.IsNullOrWhiteSpace(info.Sha256) && !SumMatches(tmp, info.Sha256))
                {
                    TryDelete(tmp);
                    throw new InvalidDataException("checksum didn't match"); // чужой или битый exe не запускаем
                }

                var bat = Path.Combine(Path.GetTempPath(), "gore-launcher-update.bat");
                // The script pings itself 3 times to pause about two seconds while this process
                // exits. It then moves the new exe over the old one, starts it and deletes its own
                // file.
                File.WriteAllText(bat,
                    "@echo off\r\n" +
                    "ping 127.0.0.1 -n 3 > nul\r\n" +
                    "move /y \"" + tmp + "\" \"" + self + "\" > nul\r\n" +
                    "start \"\" \"" + self + "\"\r\n" +
                    "del \"%~f0\"\r\n");
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                });
                // Lets the UI close the app. Returning true makes Run stop without Done.
                Restarting?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                // Returning false lets Run go on to the game update.
                Error?.Invoke("Couldn't update the launcher (" + Short(ex) + ") - carrying on.");
                return false;
            }
        }

        public bool GameRunning()
        {
            try
            {
                var exe = GameExe;
                if (exe == null) return false;
                // Matches processes by the game exe's file name without extension. Any failure
                // counts as not running.
                return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0;
            }
            catch { return false; }
        }

        public bool Launch()
        {
            var exe = GameExe;
            if (exe == null) return false;

            // Режим передаётся игре аргументами командной строки.
            string args;
            // Only the exact values "pc" and "vr" add arguments. Any other mode starts the game
            // with none.
            if (State.Mode == "pc") args = "-pc";
            else if (State.Mode == "vr") args = "-vr -screen-fullscreen 0 -screen-width 1280 -screen-height 720"; // окно на рабочем столе не во весь экран
            else args = "";

            Process.Start(new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = true
            });
            return true;
        }

        // --- помощь

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
            {
                var h = sha.ComputeHash(f);
                var sb = new StringBuilder(h.Length * 2);
                // Gives 64 lowercase hex characters, which are compared without case against the
                // manifest value.
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Сумма из манифеста пишется в любом регистре.
        private static bool SumMatches(string path, string sha256)
        {
            return Sha256(path).Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string SanitizeFile(string v)
        {
            var sb = new StringBuilder();
            // For example, "v1.0 rc/2" becomes "v1.0_rc_2". Null gives an empty string.
            foreach (var ch in (v ?? "")) sb.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' ? ch : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Errors are swallowed so cleanup never stops the caller.
        /// </summary>
        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        private static string Short(Exception e)
        {
            var we = e as WebException;
            if (we != null && we.Response is HttpWebResponse)
                return "server said " + (int)((HttpWebResponse)we.Response).StatusCode; // без подробностей
            // For other errors the message is cut to 90 characters plus "..." to fit the status
            // line.
            return e.Message.Length > 90 ? e.Message.Substring(0, 90) + "..." : e.Message;
        }
    }
}
