/*
 * Reads the signed file list. Load checks a four-byte header and an RSA SHA-256 signature over the
 * payload against the public key passed in, gunzips the payload, and Parse turns the
 * pipe-separated lines into FileRow entries and path lists. Every path from the list goes through
 * SafePath, so one bad entry stops the whole load with a ManifestException instead of being
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DalvoZo {
    class ManifestException : Exception { public ManifestException(string m) : base(m) { } }

    class FileRow {
        public string Path, Sha;
        public long Size, BlobSize;
        public bool Packed, Keep;
        /// <summary>
        /// Blobs are grouped by the first two hex digits of the hash: a packed file whose hash
        /// starts ab12 is fetched as blobs/ab/ab12….z, and an unpacked one ends in .raw.
        /// </summary>
        public string BlobUrl { get { return "blobs/" + Sha.Substring(0, 2) + "/" + Sha + (Packed ? ".z" : ".raw"); } }
    }

    class Manifest {
        public int Version;
        public readonly List<FileRow> Files = new List<FileRow>();
        /// <summary>
        /// Lookup by path ignores case, as Windows paths do; Parse uses it to reject a path listed
        /// twice, even in different case.
        /// </summary>
        public readonly Dictionary<string, FileRow> ByPath = new Dictionary<string, FileRow>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Folders      = new List<string>();
        public readonly List<string> StrictTrees  = new List<string>();
        public readonly List<string> StrictPrograms = new List<string>();
        public readonly List<string> Forbidden    = new List<string>();

        public static Manifest Load(byte[] raw, string publicKeyXml) {
            // Layout: four magic bytes, a 32-bit signature length read with BitConverter at offset
            // 4, the signature, then the gzip payload.
            if (raw.Length < 8 || raw[0] != (byte)'P' || raw[1] != (byte)'C' || raw[2] != (byte)'M' || raw[3] != (byte)'1')
                throw new ManifestException("this is not a file list");
            int siglen = BitConverter.ToInt32(raw, 4);
            // The payload must be at least one byte long; for example, 300 bytes with a siglen of
            // 256 leaves a 36-byte payload.
            if (siglen < 128 || siglen > 2048 || raw.Length <= 8 + siglen) throw new ManifestException("the file list is cut");
            var sig = new byte[siglen];
            var payload = new byte[raw.Length - 8 - siglen];
            Buffer.BlockCopy(raw, 8, sig, 0, siglen);
            Buffer.BlockCopy(raw, 8 + siglen, payload, 0, payload.Length);
            // the program's copy of the key decides whether the list is genuine
            using (var rsa = new RSACryptoServiceProvider()) {
                // The key is loaded only for this check and is not kept in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                // Verification comes before decompression and parsing, so nothing from a list that
                // fails the check is read.
                if (!rsa.VerifyData(payload, "SHA256", sig)) throw new ManifestException("the signature is wrong");
            }
            return Parse(Unzip(payload));
        }

        static string Unzip(byte[] b) {
            using (var g = new GZipStream(new MemoryStream(b), CompressionMode.Decompress))
            using (var m = new MemoryStream()) {
                var buf = new byte[65536]; int n;
                // Output larger than 1 << 28 bytes (256 MiB) is refused during reading, so a small
                // payload cannot expand without limit.
                while ((n = g.Read(buf, 0, buf.Length)) > 0) { m.Write(buf, 0, n); if (m.Length > 1 << 28) throw new ManifestException("the file list is too big"); }
                // GetBuffer avoids a copy; only its first Length bytes are valid.
                return Encoding.UTF8.GetString(m.GetBuffer(), 0, (int)m.Length);
            }
        }

        static Manifest Parse(string text) {
            var m = new Manifest();
            int format = 0;
            bool end = false;
            // Empty lines and unknown line types are skipped.
            foreach (var ln in text.Split('\n')) {
                if (ln.Length == 0) continue;
                var f = ln.Split('|');
                switch (f[0]) {
                    case "H":
                        if (f[1] == "format") format = int.Parse(f[2]);
                        if (f[1] == "version") m.Version = int.Parse(f[2]);
                        break;
                    case "F": {
                        if (f.Length != 6) throw new ManifestException("bad line");
                        var fr = new FileRow();
                        // The flags field may hold several letters: z marks a packed blob and k
                        // sets Keep, so "zk" sets both.
                        fr.Packed = f[1].IndexOf('z') >= 0; fr.Keep = f[1].IndexOf('k') >= 0;
                        // Field order: flags, size, hash, blob size, path.
                        fr.Size = long.Parse(f[2]); fr.Sha = f[3]; fr.BlobSize = long.Parse(f[4]); fr.Path = SafePath(f[5]);
                        if (fr.Sha.Length != 64 || fr.Size < 0 || fr.BlobSize < 0) throw new ManifestException("bad line");
                        // Only lowercase hex passes; uppercase digits are rejected.
                        foreach (var ch in fr.Sha) if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) throw new ManifestException("bad line");
                        if (m.ByPath.ContainsKey(fr.Path)) throw new ManifestException("a file is listed twice");
                        m.ByPath.Add(fr.Path, fr); m.Files.Add(fr); break;
                    }
                    case "D": m.Folders.Add(SafePath(f[1])); break;
                    case "S": m.StrictTrees.Add(SafePath(f[1])); break;
                    case "P": m.StrictPrograms.Add(SafePath(f[1])); break;
                    case "X": m.Forbidden.Add(SafePath(f[1])); break;
                    case "E": end = true; break;
                }
            }
            // These checks run after the loop, so H lines may appear anywhere; a list without an E
            // line counts as incomplete even if it has files.
            if (format != 1) throw new ManifestException("this repair tool is too old for the file list");
            if (!end || m.Version <= 0 || m.Files.Count == 0) throw new ManifestException("the file list is not complete");
            return m;
        }

        // must stay inside the game folder, whatever the file list says
        public static string SafePath(string p) {
            // Backslash is the only separator. A forward slash is refused below as a character,
            // and a leading, trailing or doubled backslash produces an empty part.
            if (string.IsNullOrEmpty(p) || p.Length > 200) throw new ManifestException("unsafe path");
            foreach (var part in p.Split('\\')) {
                // Parts that are dot or dot-dot, end in a dot, or start or end with a space are
                // refused, because Windows resolves or trims such names.
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.StartsWith(" "))
                    throw new ManifestException("unsafe path: " + p);
                foreach (var ch in part) if (ch < 32 || "/:*?\"<>|".IndexOf(ch) >= 0) throw new ManifestException("unsafe path: " + p);
                // Device names are refused with any extension: for CON.txt the part before the
                // first dot is CON.
                var bare = part.Split('.')[0].TrimEnd().ToUpperInvariant();
                // COM and LPT followed by a digit or a superscript one to three are refused as
                // well, such as lpt1.log.
                if (bare == "CON" || bare == "PRN" || bare == "AUX" || bare == "NUL" || bare == "CONIN$" || bare == "CONOUT$"
                    || (bare.Length == 4 && (bare.StartsWith("COM") || bare.StartsWith("LPT")) && (char.IsDigit(bare[3]) || "¹²³".IndexOf(bare[3]) >= 0)))
                    throw new ManifestException("unsafe path: " + p);
            }
            return p;
        }
    }
}
