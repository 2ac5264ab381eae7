/*
 * Starts the launcher. It loads the language texts, takes a per-session named mutex so that only
 * one launcher runs, refuses to start while the game is already running, and otherwise shows
 * AsterSplash as the main window. Deny shows a warning and shuts the application down.
 */
using System.Windows;

namespace TalreTo
{
    public partial class App : Application
    {
        /// <summary>One shared sentence for "second copy denied".</summary>
        internal static string GameRunningText()
        {
            return L.T("AlvoRio - TalreTo sudah berjalan.\nHanya satu game yang boleh dibuka.",
                       "AlvoRio - TalreTo is already running.\nOnly one game client can be open at a time.");
        }

        /// <summary>Named mutex = the single-instance lock.</summary>
        private static System.Threading.Mutex _one;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            L.Load();

            bool created;
            // "Local\\" limits the name to the current session; created is false when another
            // instance already holds this mutex.
            _one = new System.Threading.Mutex(true, "Local\\AlvoRio.TalreTo.Launcher", out created);
            if (!created)
            {
                Deny(L.T("Launcher TalreTo sudah terbuka.\nHanya satu launcher yang boleh berjalan.",
                         "TalreTo launcher is already open.\nOnly one launcher can run at a time."));
                // Shutdown does not end OnStartup, so the return is needed to keep the rest of it
                // from running.
                return;
            }
            if (TalreTo.MainWindow.GameRunning())
            {
                Deny(GameRunningText());
                return;
            }

            AsterSplash splash = new AsterSplash();
            // Assigned before Show, so the splash counts as the application's main window.
            MainWindow = splash;
            splash.Show();
        }

        private void Deny(string text)
        {
            MessageBox.Show(text, "TalreTo", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
        }
    }

    /// <summary>News, status and play permission shown on opening.</summary>
    internal sealed class StartupResult
    {
        /// <summary>
        /// These defaults show until replaced; CanPlay stays false unless it is set.
        /// </summary>
        public string NewsId = "Belum ada berita.";
        public string NewsEn = "No news yet.";
        public string StatusId = "";
        public string StatusEn = "";
        public string DataVersion = "";
        public bool CanPlay;
    }
}
