using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace TalreTo
{
    /// <summary>The update server's list: data version, news and the files it delivers.</summary>
    internal sealed class Manifest
    {
        public string Version = "";
        public string News = "";
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    /// <summary>One delivered file: Name relative to the game folder, '/' separated.</summary>
    internal sealed class ManifestFile
    {
        public string Name;
        public long Size;
        public string Sha;
    }

    /// <summary>
    /// Fetches manifest.txt and the files it lists from the update server, and keeps the game
    /// folder in step with it. No WPF here: the tests run it under Mono.
    /// </summary>
    internal static class Updater
    {
        /// <summary>The launcher's own folder: TalreTo.exe, gamedata/, Aster Guard/.</summary>
        internal static string GameDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>The per-user settings folder (lang.txt, window.txt, ip.txt, code.txt, update.txt).</summary>
        internal static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalreTo");
        internal const string DefaultUpdateUrl = "http://203.0.113.5/update/";
        internal const string ManifestName = "manifest.txt";
        /// <summary>The names of the last applied manifest, kept in the game folder.</summary>
        private const string AppliedName = "applied-files.txt";

        /// <summary>The manifest of this run; null when the fetch failed.</summary>
        internal static Manifest Last;

        private static readonly HttpClient Http = new HttpClient();
        private static readonly Dictionary<string, string> ShaCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The update folder's address: update.txt in Home, else the default.</summary>
        internal static Uri Server
        {
            get
            {
                string url;
                try { url = File.ReadAllText(Path.Combine(Home, "update.txt")).Trim(); }
                catch (Exception) { url = ""; }
                if (url.Length == 0) url = DefaultUpdateUrl;
                return new Uri(url.EndsWith("/") ? url : url + "/");
            }
        }

        internal static string LocalPath(string rel)
        {
            return Path.Combine(GameDir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Manifest rows are tab separated: "version\tV", "news\tline" (one row a line) and
        /// "file\tname\tsize\tsha256"; a manifest that breaks this throws InvalidDataException.
        /// </summary>
        internal static async Task<Manifest> Fetch()
        {
            string text = await Http.GetStringAsync(new Uri(Server, ManifestName));
            var bad = new InvalidDataException("The update list from the server cannot be read.");
            var m = new Manifest();
            var news = new List<string>();
            bool versioned = false;
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.TrimEnd('\r').Split('\t');
                long size;
                if (f[0] == "version" && f.Length == 2) { m.Version = f[1]; versioned = true; }
                else if (f[0] == "news" && f.Length == 2) news.Add(f[1]);
                else if (f[0] == "file" && f.Length == 4 && SafeName(f[1])
                         && long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                         && f[3].Length == 64 && f[3].All(Uri.IsHexDigit))
                    m.Files.Add(new ManifestFile { Name = f[1], Size = size, Sha = f[3].ToLowerInvariant() });
                else if (line.Trim().Length > 0) throw bad;
            }
            if (!versioned) throw bad;
            m.News = string.Join("\n", news);
            return m;
        }

        /// <summary>A relative name that stays inside the game folder.</summary>
        private static bool SafeName(string name)
        {
            return name.Length > 0 && !name.StartsWith("/") && name.IndexOf(':') < 0 && name.IndexOf('\\') < 0
                && name.Split('/').All(p => p.Length > 0 && p != "." && p != "..");
        }

        /// <summary>SHA-256 of the local file, "" when missing; remembered per path, size and write time.</summary>
        internal static string LocalSha(string name)
        {
            var info = new FileInfo(LocalPath(name));
            if (!info.Exists) return "";
            string key = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            string sha;
            if (!ShaCache.TryGetValue(key, out sha)) ShaCache[key] = sha = HashFile(info.FullName);
            return sha;
        }

        /// <summary>SHA-256 of the local file as it is on the disk now, "" when missing.</summary>
        internal static string FreshSha(string name)
        {
            string path = LocalPath(name);
            return File.Exists(path) ? HashFile(path) : "";
        }

        private static string HashFile(string path)
        {
            using (var s = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(s).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Downloads the file beside path, reports 0..1 of its size, and moves it to path only
        /// when its SHA-256 is the manifest's; otherwise throws InvalidDataException.
        /// </summary>
        internal static async Task Download(ManifestFile file, string path, IProgress<double> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string part = path + ".part";
            string url = string.Join("/", file.Name.Split('/').Select(Uri.EscapeDataString));
            try
            {
                using (var res = await Http.GetAsync(new Uri(Server, url), HttpCompletionOption.ResponseHeadersRead))
                {
                    res.EnsureSuccessStatusCode();
                    using (var src = await res.Content.ReadAsStreamAsync())
                    using (var dst = File.Create(part))
                    {
                        var buf = new byte[81920];
                        long done = 0;
                        int n;
                        progress.Report(0);
                        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n);
                            done += n;
                            progress.Report(file.Size > 0 ? Math.Min(1.0, (double)done / file.Size) : 1.0);
                        }
                    }
                }
                if (HashFile(part) != file.Sha)
                    throw new InvalidDataException(file.Name + " from the update server is damaged (SHA-256 differs). Press EXIT and try again later.");
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
            }
            finally { if (File.Exists(part)) File.Delete(part); }
        }

        /// <summary>
        /// Deletes what the previously applied manifest listed and m no longer does, then keeps
        /// m's names as the applied ones.
        /// </summary>
        internal static void RemoveStale(Manifest m)
        {
            string applied = Path.Combine(GameDir, AppliedName);
            var keep = new HashSet<string>(m.Files.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            if (File.Exists(applied))
                foreach (string name in File.ReadAllLines(applied))
                    if (!keep.Contains(name) && File.Exists(LocalPath(name)))
                        File.Delete(LocalPath(name));
            File.WriteAllLines(applied, keep);
        }
    }
}
