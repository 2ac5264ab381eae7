/*
 * Loads the rule list from a signed, encrypted data file. Load reads the bytes, Decrypt checks the
 * header and the RSA signature over the ciphertext before decrypting it with AES-CBC, and Parse
 * turns the UTF-8 text into Rule rows. The results go into the static Rules and Info fields, which
 * the scanner reads after Load. Parse also sets Info as a side effect, so Info holds the last '#'
 * line of the most recent parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Aster
{
    /// <summary>One row of the rule list.</summary>
    internal sealed class Rule
    {
        public string Category;
        public string Name;
        public string Action;
        public string Note;
        /// <summary>
        /// Each array holds the comma-separated items of one column, trimmed, lower-cased and with
        /// empty items dropped by Items.
        /// </summary>
        public string[] Exe, Info, Title, Driver, Dll;

        /// <summary>
        /// Parse trims and lower-cases Action, so these are exact comparisons against lower-case
        /// words; any other action makes all three properties false.
        /// </summary>
        public bool Ignore { get { return Action == "abaikan"; } }
        public bool LogOnly { get { return Action == "catat"; } }
        public bool Ban { get { return Action == "ban"; } }
    }

    /// <summary>
    /// aster.dat: magic "ASTR1" | u16 sigLen | RSA sig(SHA256) over ciphertext | ciphertext (IV + AES-CBC data).
    /// </summary>
    internal static class AsterData
    {
        internal const string FileName = "aster.dat";
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ASTR1");

        /// <summary>
        /// Replaced as a whole by Load; it stays an empty list until a load succeeds.
        /// </summary>
        internal static List<Rule> Rules = new List<Rule>();
        internal static string Info = "";

        internal static void Load(string dataDir)
        {
            string path = Path.Combine(dataDir, FileName);
            if (!File.Exists(path)) throw new InvalidDataException("Aster Protection data is missing. Open TalreTo.exe to repair the game.");
            // Rules is assigned only after both Decrypt and Parse return, so a throwing load keeps
            // the previous list.
            Rules = Parse(Decrypt(File.ReadAllBytes(path)));
        }

        /// <summary>Verifies the signature FIRST, then decrypts -- padding errors and bad signatures
        /// all raise the same error so nothing acts as an oracle on tampered files.</summary>
        internal static string Decrypt(byte[] all)
        {
            var bad = new InvalidDataException("Aster Protection data is damaged or modified. Open TalreTo.exe to repair the game.");
            // The shortest accepted file is 5 magic bytes, 2 length bytes and 16 more bytes.
            if (all.Length < Magic.Length + 2 + 16 || !all.Take(Magic.Length).SequenceEqual(Magic)) throw bad;
            // The signature length is little-endian: bytes 0x00 0x01 give 256.
            int sigLen = all[Magic.Length] | (all[Magic.Length + 1] << 8);
            int i = Magic.Length + 2;
            // Ciphertext must hold at least one AES block after the signature.
            if (sigLen <= 0 || i + sigLen + 16 >= all.Length) throw bad;
            byte[] sig = new byte[sigLen];
            Buffer.BlockCopy(all, i, sig, 0, sigLen);
            i += sigLen;
            byte[] ct = new byte[all.Length - i];
            Buffer.BlockCopy(all, i, ct, 0, ct.Length);

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString("<RSAKeyValue><Modulus>3PU4W5mpZOR6bHv2HXrybYFPVqOY1c9i42e8w05x+ot2KEx1fgSpOBtlH5EvuSW+EefSAwbmF68R1RtNp4PMvQNM3Fzid5BEIeNnxoHr/A+vKDQv64DSw0oDwJ1xfie3vOWmQPJg5NL/B92nhFHEBmVsrKiULGVfB8HUszuyGN6RrWe4gHoHGDxrx4fQZMxySGLwewHIkdo2acTv98H104qUOiN2Z32xYX4/ZR2NclkZnlw0+tWzh+K73EgLVZ3Dm/fNAYM5itHLk8JD0kW8v5tehQvAOGvfp9V6dEMxjThs4f9lm+hYLTP+chZy0N4Y9Iay4cdhJM1FKu5cnFXdlawuXCXDgMHEgjP1bGYBv4S7yfOxegBFAxVW5sukPxh0+HvweVvsGFO2/wK4sPQOCjCHN31gMcREHkAgu5y7R5HNM1sK2vpMjWpzShqBE83fMW2wsd0M7V62nvJm5AU1hl88WeRI83PBj78d1DeLZl0ow6tv2zpr0W2hZlpWoEoR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // VerifyData hashes the whole ciphertext, IV included, with SHA256, so any changed
                // byte fails before decryption is attempted.
                if (!rsa.VerifyData(ct, "SHA256", sig)) throw bad;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = Hex("0000000000000000000000000000000000000000000000000000000000000000");
                // The first 16 ciphertext bytes are the IV; only the bytes after them are
                // decrypted.
                aes.IV = ct.Take(16).ToArray();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // Padding failures from TransformFinalBlock are turned into the same damaged-data
                // exception as a bad signature.
                using (var d = aes.CreateDecryptor())
                    try { return Encoding.UTF8.GetString(d.TransformFinalBlock(ct, 16, ct.Length - 16)); }
                    catch (CryptographicException) { throw bad; }
            }
        }

        /// <summary>'#' line = info text; rows tab separated.</summary>
        internal static List<Rule> Parse(string text)
        {
            var list = new List<Rule>();
            // Splitting on '\n' and trimming '\r' accepts both LF and CRLF line endings.
            foreach (string line in text.Split('\n'))
            {
                string rowText = line.TrimEnd('\r');
                // A '#' line overwrites Info, so the last one wins; text without any '#' line
                // leaves Info unchanged.
                if (rowText.StartsWith("#")) { Info = rowText.Substring(1).Trim(); continue; }
                string[] f = rowText.Split('\t');
                // Rows with fewer than 8 tab fields, blank lines included, are skipped without
                // error; the ninth field (note) is optional.
                if (f.Length < 8) continue;
                list.Add(new Rule
                {
                    Category = f[0], Name = f[1], Exe = Items(f[2]), Info = Items(f[3]),
                    Title = Items(f[4]), Driver = Items(f[5]), Dll = Items(f[6]),
                    Action = f[7].Trim().ToLowerInvariant(), Note = f.Length > 8 ? f[8] : ""
                });
            }
            return list;
        }

        /// <summary>
        /// Example: " Foo, ,Bar.EXE" gives ["foo", "bar.exe"].
        /// </summary>
        private static string[] Items(string s) { return s.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToArray(); }

        /// <summary>
        /// Expects an even-length hex string and reads two characters per byte.
        /// </summary>
        private static byte[] Hex(string h)
        {
            var b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
