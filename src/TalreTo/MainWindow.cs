/*
 * Receives the startup result from the splash screen, shows its news and status in the chosen
 * language, and starts the game through Aster Protection. Play refuses a second client, cleans the
 * hand-editable ip/code settings, checks that the game exe and the protection exe exist, and
 * checks the protection exe's hash against the fetched manifest. It then writes a fresh launch key
 * to gamedata and starts the protection exe with that key and the settings as SEAL_* environment
 * values. Settings live as one trimmed text file per key in Updater.Home, and ReadSetting falls
 * back on any read failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TalreTo
{
    /// <summary>
    /// The launcher window: news, update status, registration link,
    /// settings and the Play button.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Appended as-is after the launcher version; StartupResult already begins it with its own
        /// separator.
        /// </summary>
        private string _dataVersion = "";
        // The texts behind the current status/news lines, kept so a language
        // switch re-renders them in the new tongue.
        private string _statusId = "Memeriksa update...", _statusEn = "Checking for updates...";
        private string _newsId = "Memuat berita...", _newsEn = "Loading news...";

        internal const string GameExe = "AlvoRio - TalreTo.exe";
        internal const string DefaultServer = "203.0.113.5";

        /// <summary>
        /// Copies the splash's texts into the fields so that ApplyText and later language switches
        /// render them. CanPlay alone decides whether Play is enabled and whether the bar shows
        /// full or empty.
        /// </summary>
        internal MainWindow(StartupResult r)
        {
            InitializeComponent();
            _dataVersion = r.DataVersion;
            _newsId = r.NewsId; _newsEn = r.NewsEn; _statusId = r.StatusId; _statusEn = r.StatusEn;
            ApplyText();
            Bar.Value = r.CanPlay ? 1 : 0;
            Play.IsEnabled = r.CanPlay;
        }

        // ---- language ----
        private void ApplyText()
        {
            Version.Text = "Launcher " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + _dataVersion;
            NewsHead.Text = L.T("BERITA", "NEWS");
            Register.Content = L.T("DAFTAR", "REGISTER");
            Register.ToolTip = L.T("Buat akun baru di website", "Create a new account on the website");
            Play.Content = L.T("MAIN", "PLAY");
            CloseBtn.ToolTip = L.T("Tutup", "Close");
            MinBtn.ToolTip = L.T("Kecilkan", "Minimize");
            SettingsBtn.ToolTip = L.T("Pengaturan", "Settings");
            Status.Text = L.T(_statusId, _statusEn);
            News.Text = L.T(_newsId, _newsEn);
            UpdateLangBadges();
        }
        private void UpdateLangBadges()
        {
            // Builds new brushes on each call. The dim border is white at alpha 0x55, and the
            // inactive badge is also faded to 0.65 opacity.
            var white = new SolidColorBrush(Colors.White);
            var dim = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
            LangEnBtn.BorderBrush = L.Code == "en" ? white : dim;
            LangEnBtn.Opacity = L.Code == "en" ? 1.0 : 0.65;
            LangIdBtn.BorderBrush = L.Code == "id" ? white : dim;
            LangIdBtn.Opacity = L.Code == "id" ? 1.0 : 0.65;
        }
        private void SetLang(string code)
        {
            // Picking the current language writes no file and re-renders nothing.
            if (L.Code == code) return;
            L.Code = code;
            WriteSetting("lang", code);
            ApplyText();
        }
        private void LangEnClick(object sender, RoutedEventArgs e) { SetLang("en"); }
        private void LangIdClick(object sender, RoutedEventArgs e) { SetLang("id"); }
        private void SetStatus(string id, string en) { _statusId = id; _statusEn = en; Status.Text = L.T(id, en); }
        private void SetNews(string id, string en) { _newsId = id; _newsEn = en; News.Text = L.T(id, en); }

        // ---- Actions ----
        private void RegisterClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A relative "/" against the server Uri resolves to the site root and drops any
                // path the server address carries.
                Process.Start(new ProcessStartInfo(new Uri(Updater.Server, "/").AbsoluteUri)
                    { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, L.T("Browser tidak bisa dibuka: ", "Cannot open the browser: ") + ex.Message, Title); }
        }

        // Community links under the news box. The Tag is the URL; only https
        // URLs are opened.
        private void SocialClick(object sender, RoutedEventArgs e)
        {
            // A sender that is not a FrameworkElement, or a Tag that is not a string, becomes ""
            // and fails the https check below.
            var url = (sender as FrameworkElement)?.Tag as string ?? "";
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, L.T("Browser tidak bisa dibuka: ", "Cannot open the browser: ") + ex.Message, Title); }
        }

        private async void PlayClick(object sender, RoutedEventArgs e)
        {
            // Two clients pointed at one folder corrupt each other's files —
            // refuse to start a second instance.
            if (GameRunning())
            {
                MessageBox.Show(this, App.GameRunningText(), "TalreTo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An ip outside 1–253 letters, digits, dots and hyphens falls back to DefaultServer.
            // An empty or missing code.txt gives "", which passes through as an empty
            // SEAL_PLAYTEST_CODE.
            var ip = ReadSetting("ip", DefaultServer);
            var code = ReadSetting("code", "");
            // ip.txt/code.txt are editable, so validate them before they
            // become SEAL_PLAYTEST_* environment values.
            if (!Regex.IsMatch(ip, @"\A[A-Za-z0-9.\-]{1,253}\z")) ip = DefaultServer;
            // A non-empty code must start with a letter or underscore and be 12 to 64 characters
            // long; otherwise it is dropped to "".
            if (code.Length > 0 && !Regex.IsMatch(code, @"\A[A-Za-z_][A-Za-z0-9_]{11,63}\z")) code = "";
            // Blocks repeat clicks while launching. Only the catch turns it back on, because
            // success closes the window.
            Play.IsEnabled = false;
            try
            {
                var gameData = Path.Combine(Updater.GameDir, "gamedata");
                if (!File.Exists(Path.Combine(gameData, GameExe)))
                    throw new FileNotFoundException(GameExe +
                        L.T(" tidak ada. Buka ulang launcher untuk mengunduh.",
                            " is missing. Reopen the launcher to download it."));
                // Cleanup of client extractions an earlier launcher may have
                // left behind.
                foreach (var stale in new[] { Path.Combine(Updater.Home, "game"), Path.Combine(Updater.GameDir, ".run") })
                    if (Directory.Exists(stale))
                        try { Directory.Delete(stale, true); } catch { }
                // Aster Protection starts the game; when a manifest was
                // fetched, it must still match it.
                var protect = Updater.LocalPath(AsterSplash.AsterRel);
                if (!File.Exists(protect)) throw new FileNotFoundException(L.T("Aster Protection tidak ada. Buka ulang launcher untuk mengunduh.", "Aster Protection is missing. Reopen the launcher to download it."));
                // When Updater.Last is null there is no manifest entry, so only the existence
                // check above applies.
                var manifestEntry = Updater.Last?.Files.FirstOrDefault(f =>
                    string.Equals(f.Name, AsterSplash.AsterRel, StringComparison.OrdinalIgnoreCase));
                if (manifestEntry != null && Updater.FreshSha(AsterSplash.AsterRel) != manifestEntry.Sha)
                    throw new InvalidDataException(L.T("Aster Protection rusak / diubah. Buka ulang launcher untuk memperbaiki.", "Aster Protection is damaged or modified. Reopen the launcher to repair it."));
                // Random per launch, handed over both in a file and in the
                // environment.
                var key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                // Two GUIDs in "N" form give a 64-hex-character key, and each launch overwrites
                // the previous file.
                File.WriteAllText(Path.Combine(gameData, "launch.key"), key);
                // EnvironmentVariables only take effect with UseShellExecute false. The child gets
                // the launcher's environment plus these keys, with the port fixed at 24676.
                Process.Start(new ProcessStartInfo(protect)
                {
                    WorkingDirectory = Path.GetDirectoryName(protect),
                    UseShellExecute = false,
                    EnvironmentVariables =
                    {
                        ["SEAL_LAUNCH_KEY"] = key,
                        ["SEAL_WINDOW"] = ReadSetting("window", "1280x720"),
                        ["SEAL_LANG"] = L.Code,
                        ["SEAL_PLAYTEST_ADDRESS"] = ip,
                        ["SEAL_PLAYTEST_PORT"] = "24676",
                        ["SEAL_PLAYTEST_CODE"] = code
                    }
                });
                Close();
            }
            catch (Exception ex)
            {
                // Written straight to Status.Text rather than through SetStatus, so a later
                // language switch brings back the stored status text instead of this error.
                Status.Text = ex.Message;
                Play.IsEnabled = true;
            }
        }

        // Any process of the client's exe name counts as running — including
        // one the user started by hand outside the launcher.
        internal static bool GameRunning()
        {
            // The process name is matched without ".exe". Each Process is disposed at once, since
            // only the count is used.
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe));
            foreach (var p in procs) p.Dispose();
            return procs.Length > 0;
        }

        // ---- settings page ----
        private void SettingsClick(object sender, RoutedEventArgs e)
        {
            // The current window value pre-selects the dialog's choice. Nothing is written unless
            // the dialog ends with OK.
            var win = new SettingsWindow(ReadSetting("window", "1280x720")) { Owner = this };
            if (win.ShowDialog() != true) return;
            WriteSetting("window", win.Result);
        }

        private void Drag(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
        private void MinClick(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void CloseClick(object sender, RoutedEventArgs e) { Close(); }

        // ---- settings (one text file per key in the launcher's home folder) ----
        internal static string ReadSetting(string key, string fallback)
        {
            // A missing file or folder returns the fallback. An existing empty file returns "",
            // not the fallback. Trimming drops a trailing newline left by hand editing.
            try { return File.ReadAllText(Path.Combine(Updater.Home, key + ".txt")).Trim(); }
            catch (Exception) { return fallback; }
        }
        private static void WriteSetting(string key, string value)
        {
            // Exceptions from creating the folder or writing the file are not caught and reach the
            // caller.
            Directory.CreateDirectory(Updater.Home);
            File.WriteAllText(Path.Combine(Updater.Home, key + ".txt"), value);
        }
    }
}
