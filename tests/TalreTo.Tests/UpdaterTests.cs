using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TalreTo;
using Xunit;

namespace TalreTo.Tests
{
    /// <summary>The update step as AsterSplash.UpdateStep runs it, against a server on 127.0.0.1.</summary>
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Maps each request path below /update/ to its bytes; Serve and Put lock it because Serve
        /// runs on a pool thread.
        /// </summary>
        private readonly Dictionary<string, byte[]> _served = new Dictionary<string, byte[]>();
        private readonly HttpListener _http = new HttpListener();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "talreto-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            // Binding to port 0 lets the system pick a free port; the probe only supplies that
            // number to the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/update/");
            _http.Start();
            Task.Run(Serve);
            Updater.GameDir = Path.Combine(_root, "game");
            Updater.Home = Path.Combine(_root, "home");
            Directory.CreateDirectory(Updater.GameDir);
            Directory.CreateDirectory(Updater.Home);
            // Written without the trailing slash; Server trims the newline and adds the slash, so
            // names resolve below /update/.
            File.WriteAllText(Path.Combine(Updater.Home, "update.txt"), "http://127.0.0.1:" + port + "/update\n");
        }

        private async Task Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is stopped or closed, and that ends the
                // loop.
                try { c = await _http.GetContextAsync(); } catch (Exception) { return; }
                byte[] body;
                // Download escapes each path segment, so the request Aster%20Guard/aster.dat is
                // unescaped back to the key Aster Guard/aster.dat.
                lock (_served) _served.TryGetValue(Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Substring("/update/".Length)), out body);
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        private void Put(string name, string text) { lock (_served) _served[name] = Encoding.UTF8.GetBytes(text); }

        private static string Sha(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>Serves the files and a manifest listing them.</summary>
        private void Publish(string version, params string[] nameAndText)
        {
            var m = new StringBuilder("version\t" + version + "\nnews\tMaintenance Friday.\nnews\tNew map.\n");
            for (int i = 0; i < nameAndText.Length; i += 2)
            {
                Put(nameAndText[i], nameAndText[i + 1]);
                // The size is the UTF-8 byte count, so "rules" lists 5 bytes and Download's
                // progress reaches exactly 1.0 on the last chunk.
                m.Append("file\t" + nameAndText[i] + "\t" + Encoding.UTF8.GetByteCount(nameAndText[i + 1]) + "\t" + Sha(nameAndText[i + 1]) + "\n");
            }
            Put(Updater.ManifestName, m.ToString());
        }

        private sealed class Sink : IProgress<double> { public double Last = -1; public void Report(double v) { Last = v; } }

        /// <summary>What UpdateStep does: fetch, download what differs, remove stale files.</summary>
        private static async Task<List<string>> Update(Sink progress)
        {
            var m = await Updater.Fetch();
            // LocalSha returns "" for a missing file, which never equals a 64-digit hash, so
            // missing files are downloaded.
            var todo = m.Files.Where(f => Updater.LocalSha(f.Name) != f.Sha).ToList();
            foreach (var f in todo) await Updater.Download(f, Updater.LocalPath(f.Name), progress);
            Updater.RemoveStale(m);
            return todo.Select(f => f.Name).ToList();
        }

        [Fact]
        public async Task UpdateFetchesOutdatedFilesAndRemovesDroppedOnes()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Updater.LocalPath("gamedata/same.SPAK")));
            File.WriteAllText(Updater.LocalPath("gamedata/same.SPAK"), "same");
            File.WriteAllText(Updater.LocalPath("mine.txt"), "not from any manifest");
            // same.SPAK already holds "same", so only the other two entries are downloaded, in
            // manifest order.
            Publish("7", "gamedata/same.SPAK", "same", "Aster Guard/aster.dat", "rules", "gamedata/drop.SPAK", "soon gone");

            var progress = new Sink();
            Assert.Equal(new[] { "Aster Guard/aster.dat", "gamedata/drop.SPAK" }, await Update(progress));
            Assert.Equal("rules", File.ReadAllText(Updater.LocalPath("Aster Guard/aster.dat")));
            Assert.Equal(1.0, progress.Last);
            // FreshSha hashes the file on disk again instead of reading the cache that LocalSha
            // fills.
            Assert.Equal(Sha("rules"), Updater.FreshSha("Aster Guard/aster.dat"));
            var m = await Updater.Fetch();
            Assert.Equal("7", m.Version);
            Assert.Equal("Maintenance Friday.\nNew map.", m.News);

            // Version 8 drops drop.SPAK, and RemoveStale deletes it because the first run's
            // applied-files.txt lists it; mine.txt was never listed, so it stays.
            Publish("8", "gamedata/same.SPAK", "same", "Aster Guard/aster.dat", "rules 2");
            Assert.Equal(new[] { "Aster Guard/aster.dat" }, await Update(progress));
            Assert.Equal("rules 2", File.ReadAllText(Updater.LocalPath("Aster Guard/aster.dat")));
            Assert.False(File.Exists(Updater.LocalPath("gamedata/drop.SPAK")));
            Assert.True(File.Exists(Updater.LocalPath("mine.txt")));
        }

        [Fact]
        public async Task BadDataFailsClosedWhileNoServerIsOffline()
        {
            Put("a.bin", "tampered");
            var file = new ManifestFile { Name = "a.bin", Size = 8, Sha = Sha("original") };
            // The served bytes hash differently from the entry, so Download throws and its finally
            // step removes a.bin.part, which leaves the game folder empty.
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Download(file, Updater.LocalPath("a.bin"), new Sink()));
            Assert.Empty(Directory.GetFiles(Updater.GameDir));

            // Fetch must reject each of these: the HTML has no valid rows, ../../evil.exe fails
            // SafeName, and not-a-hash is not 64 hex digits.
            foreach (var bad in new[] { "<html>Not here</html>", "version\t1\nfile\t../../evil.exe\t1\t" + Sha("x"), "version\t1\nfile\ta.bin\t8\tnot-a-hash" })
            {
                Put(Updater.ManifestName, bad);
                await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Fetch());
            }

            // With the listener stopped, Fetch fails on the connection itself and not on the
            // manifest's content.
            _http.Stop();
            var offline = await Record.ExceptionAsync(() => Updater.Fetch());
            Assert.NotNull(offline);
            Assert.False(offline is IOException, "UpdateStep fails closed on an IOException, so no server must not raise one");
        }

        public void Dispose()
        {
            // Closing the listener also ends the Serve loop.
            _http.Close();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }
}
