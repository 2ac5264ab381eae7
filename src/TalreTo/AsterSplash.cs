using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Aster;

namespace TalreTo
{
    /// <summary>
    /// The Aster Protection screen, shown first when the launcher opens:
    /// updates the files, loads Aster Protection, scans before the game may
    /// start, then opens the launcher window.
    /// </summary>
    public partial class AsterSplash : Window
    {
        private static readonly string SelfName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

        internal const string AsterRel = "Aster Guard/AsterProtection.exe";

        private bool _updated;

        public AsterSplash()
        {
            InitializeComponent();
            Loaded += async (s, e) => await Run();
        }

        private void SetStep(string id, string en, string detail = "")
        {
            Step.Text = L.T(id, en);
            Detail.Text = detail;
            Detail.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private readonly StartupResult _r = new StartupResult();

        private async Task Run()
        {
            Buttons.Visibility = Visibility.Collapsed;
            // Reset on every run because Fail hides RETRY; the Buttons panel stays hidden until a
            // failure or finding shows it.
            RetryBtn.Visibility = Visibility.Visible;
            // A retry after a failed scan skips the update, which already succeeded; a failed
            // update leaves the flag false so RETRY fetches again.
            if (!_updated)
            {
                if (!await UpdateStep()) return;
                _updated = true;
            }
            SetStep("Aster Protection: memindai...", "Aster Protection: scanning...");
            try { AsterData.Load(Path.GetDirectoryName(Updater.LocalPath(AsterRel))); }
            catch (InvalidDataException ex) { Fail(ex.Message, ex.Message); return; }
            Bar.IsIndeterminate = true;
            var gameData = Path.Combine(Updater.GameDir, "gamedata");
            // The scan runs on a worker thread so the splash keeps animating; only the first line
            // of each finding is listed.
            var found = await Task.Run(() => AsterScan.ScanBeforeStart(gameData));
            await Task.Delay(400);
            Bar.IsIndeterminate = false;
            if (found.Count > 0)
            {
                Bar.Value = 0;
                SetStep("Aster Protection: ditemukan masalah. Tutup lalu tekan RETRY.",
                        "Aster Protection: problem found. Close it, then press RETRY.",
                        string.Join("\n", found.Select(f => "• " + f.What.Split('\n')[0])));
                Buttons.Visibility = Visibility.Visible;
                return;
            }
            // Reached also on the offline path, where nothing was downloaded; the launcher still
            // opens, but Play stays off.
            if (!File.Exists(Updater.LocalPath(AsterRel)))
            {
                // without the protection file the game must not start
                _r.CanPlay = false;
                _r.StatusId = "Aster Protection tidak ada. Buka ulang launcher untuk mengunduh.";
                _r.StatusEn = "Aster Protection is missing. Reopen the launcher to download it.";
            }
            Bar.Value = 1;
            SetStep("Aster Protection: aman.", "Aster Protection: protected.");
            await Task.Delay(500);
            var main = new MainWindow(_r);
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }

        /// <summary>
        /// Downloads every file whose hash differs from the server manifest,
        /// the launcher itself last and alone. If the server cannot be
        /// reached, play is allowed only when game archives are already
        /// present.
        /// </summary>
        private async Task<bool> UpdateStep()
        {
            var progress = new Progress<double>(v => Bar.Value = v);
            try
            {
            SetStep("Memeriksa update...", "Checking for updates...");
            Bar.IsIndeterminate = true;
            var m = await Updater.Fetch();
            Bar.IsIndeterminate = false;
            Updater.Last = m;
            if (m.News.Length > 0) { _r.NewsId = m.News; _r.NewsEn = m.News; }
            _r.DataVersion = "  ·  Data v" + m.Version;
            // A file counts as outdated whenever its local hash differs from the manifest, which
            // covers missing files too.
            var todo = m.Files.Where(f => Updater.LocalSha(f.Name) != f.Sha).ToList();
            var self = todo.FirstOrDefault(f => string.Equals(f.Name, SelfName, StringComparison.OrdinalIgnoreCase));
            if (self != null) todo.Remove(self);   // the self-swap comes last, alone
            int i = 0;
            foreach (var f in todo)
            {
                i++;
                SetStep($"Mengunduh {f.Name} ({i}/{todo.Count}, {f.Size / 1048576.0:N0} MB)...",
                        $"Downloading {f.Name} ({i}/{todo.Count}, {f.Size / 1048576.0:N0} MB)...");
                await Updater.Download(f, Updater.LocalPath(f.Name), progress);
            }
            // Removing stale files only after all downloads keeps the old set intact if a download
            // throws midway.
            Updater.RemoveStale(m);     // only after every download succeeded
            // The launcher replaces its own running exe via a command that
            // waits out this process, then starts the new launcher.
            if (self != null)
            {
                SetStep("Memperbarui launcher...", "Updating the launcher...");
                // Downloaded beside the running exe as ".new", because a running exe cannot
                // overwrite itself.
                await Updater.Download(self, Path.Combine(Updater.GameDir, SelfName + ".new"), progress);
                RestartIntoNewLauncher();
                // False stops Run here; the app shuts down and the new launcher takes over.
                return false;
            }
            {
                Bar.Value = 1;
                if (todo.Count > 0)
                {
                    _r.StatusId = "Update selesai. Siap main.";
                    _r.StatusEn = "Update complete. Ready to play.";
                }
                else
                {
                    _r.StatusId = "Game sudah versi terbaru.";
                    _r.StatusEn = "The game is up to date.";
                }
                _r.CanPlay = true;
            }
            return true;
            }
            catch (UnauthorizedAccessException)
            {
                Fail("Tidak bisa menulis di folder game. Pindahkan folder game ke luar Program Files.",
                    "Cannot write to the game folder. Move the game folder outside Program Files.");
                return false;
            }
            catch (IOException ex)
            {
                // an integrity failure, or a local write that fails partway through the files
                // (a full disk, a locked file), is never "offline" — fail closed, loudly
                Fail(ex.Message, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // server unreachable: play only if game archives are already there
                Bar.IsIndeterminate = false;
                var err = ex.GetBaseException().Message;
                _r.NewsId = "Server update tidak terjangkau.";
                _r.NewsEn = "The update server cannot be reached.";
                _r.StatusId = "Tidak bisa cek update (" + err + ").";
                _r.StatusEn = "Could not check for updates (" + err + ").";
                // Offline play is allowed only when at least one .SPAK archive exists anywhere
                // under the game folder.
                _r.CanPlay = Directory.GetFiles(Updater.GameDir, "*.SPAK", SearchOption.AllDirectories).Length > 0;
                return true;
            }
        }

        private void Fail(string id, string en)
        {
            Bar.IsIndeterminate = false;
            Bar.Value = 0;
            SetStep(id, en);
            RetryBtn.Visibility = Visibility.Collapsed;
            Buttons.Visibility = Visibility.Visible;
        }

        /// <summary>Wait for this process to exit, move the new launcher over
        /// the old exe, reopen.</summary>
        private static void RestartIntoNewLauncher()
        {
            var dir = Updater.GameDir.TrimEnd('\\');
            // The ping of three echoes to localhost waits about two seconds so this process has
            // exited before move overwrites its exe.
            var bat = $"/c ping -n 3 127.0.0.1 >nul & move /y \"{dir}\\{SelfName}.new\" \"{dir}\\{SelfName}\" >nul & start \"\" \"{dir}\\{SelfName}\"";
            Process.Start(new ProcessStartInfo("cmd.exe", bat) { CreateNoWindow = true, UseShellExecute = false });
            Application.Current.Shutdown();
        }

        private async void RetryClick(object sender, RoutedEventArgs e) => await Run();
        private void ExitClick(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
        private void Drag(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
    }
}
