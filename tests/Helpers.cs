/*
 * Provides the fixtures the engine tests share: a temporary game folder, a builder for signed file
 * lists and their blobs, and a loopback HTTP server that logs each request. ListMaker keys each
 * blob by the server path a download would ask for, so tests copy Blobs straight into
 * TestServer.Files. GameFolder takes backslash paths, as the list writes them, and maps them to
 * the local separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DalvoZo.Tests {
    // A game folder in the temp folder, with play.exe so it passes as one.
    sealed class GameFolder : IDisposable {
        /// <summary>
        /// A GUID in the name keeps parallel tests out of each other's folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dalvozo-" + Guid.NewGuid().ToString("N"));
        public GameFolder(bool game = true) { Directory.CreateDirectory(Root); if (game) Put("play.exe", "launcher"); }
        public string At(string rel) { return Path.Combine(Root, rel.Replace('\\', Path.DirectorySeparatorChar)); }
        public void Put(string rel, string text) { Directory.CreateDirectory(Path.GetDirectoryName(At(rel))); File.WriteAllText(At(rel), text); }
        /// <summary>
        /// A missing file reads as null, so tests can assert a removal with Assert.Null.
        /// </summary>
        public string Read(string rel) { return File.Exists(At(rel)) ? File.ReadAllText(At(rel)) : null; }
        /// <summary>
        /// Errors while deleting are swallowed, so a locked file cannot fail a test after its
        /// asserts passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }

    // Builds file lists signed with the test's own key, and the blobs a server gives for them.
    class ListMaker {
        /// <summary>
        /// One static key signs every list and supplies the public half for Load. Signed can take a
        /// different key to produce a wrongly signed list.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(1024);
        /// <summary>
        /// Tests append D, S, P and X lines to this directly, after the format 1 and version 5
        /// headers.
        /// </summary>
        public readonly StringBuilder Lines = new StringBuilder("H|format|1\nH|version|5\n");
        public readonly Dictionary<string, byte[]> Blobs = new Dictionary<string, byte[]>();

        /// <summary>
        /// Appends an F line: flags (plus z when packed), content length, SHA-256, blob length,
        /// path. For example, "a" at a.txt gives F||1|sha|1|a.txt. The sha is returned so tests can
        /// build part-file names and URLs.
        /// </summary>
        public string File(string path, string content, bool packed = false, string flags = "") {
            byte[] b = Encoding.UTF8.GetBytes(content);
            string sha;
            using (var h = SHA256.Create()) sha = Engine.Hex(h.ComputeHash(b));
            byte[] blob = b;
            if (packed) {
                var ms = new MemoryStream();
                // leaveOpen keeps ms usable after disposing the DeflateStream, which writes the
                // final block before ToArray.
                using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(b, 0, b.Length);
                blob = ms.ToArray();
            }
            Blobs["/blobs/" + sha.Substring(0, 2) + "/" + sha + (packed ? ".z" : ".raw")] = blob;
            Lines.Append("F|" + flags + (packed ? "z" : "") + "|" + b.Length + "|" + sha + "|" + blob.Length + "|" + path + "\n");
            return sha;
        }

        /// <summary>
        /// Output is ASCII PCM1, the signature length as 4 bytes in BitConverter order, the RSA
        /// SHA-256 signature, then the gzipped text. The signature covers only the gzipped payload.
        /// </summary>
        public byte[] Signed(RSACryptoServiceProvider key = null) {
            var ms = new MemoryStream();
            // The E line closes the list; without it the text has no terminator.
            using (var g = new GZipStream(ms, CompressionMode.Compress, true)) { var t = Encoding.UTF8.GetBytes(Lines + "E\n"); g.Write(t, 0, t.Length); }
            byte[] payload = ms.ToArray(), sig = (key ?? Key).SignData(payload, "SHA256");
            var o = new MemoryStream();
            o.Write(Encoding.ASCII.GetBytes("PCM1"), 0, 4); o.Write(BitConverter.GetBytes(sig.Length), 0, 4);
            o.Write(sig, 0, sig.Length); o.Write(payload, 0, payload.Length);
            return o.ToArray();
        }

        /// <summary>
        /// Verifies with the public half of Key, so any list from Signed() without an argument
        /// passes the signature check.
        /// </summary>
        public Manifest Load() { return Manifest.Load(Signed(), Key.ToXmlString(false)); }
    }

    // An HTTP server on 127.0.0.1 that serves Files by path (or path and query, which wins), answers
    // a range with 206, and keeps every request it got as "path range".
    sealed class TestServer : IDisposable {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Asked = new List<string>();
        public readonly string Url;
        readonly HttpListener http = new HttpListener();

        static TestServer() {
            // The built-in address goes to a closed port on this machine; 127.0.0.1 is reached directly.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort(), true);
        }

        /// <summary>
        /// Binding port 0 makes the OS pick an unused port. The listener is stopped at once and
        /// only the number is kept.
        /// </summary>
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        public TestServer() {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            http.Prefixes.Add(Url); http.Start();
            // A background thread does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve() {
            try {
                while (true) {
                    var c = http.GetContext();
                    string range = c.Request.Headers["Range"];
                    byte[] b;
                    // Asked is locked because tests read it from their own thread. A
                    // path-and-query key wins over a path-only one, which is how ?again=1 serves
                    // different bytes.
                    lock (Asked) {
                        Asked.Add(c.Request.Url.PathAndQuery + " " + range);
                        if (!Files.TryGetValue(c.Request.Url.PathAndQuery, out b)) Files.TryGetValue(c.Request.Url.AbsolutePath, out b);
                    }
                    if (b == null) c.Response.StatusCode = 404;
                    else {
                        // Only "bytes=N-" is understood: Substring(6) skips "bytes=" and the
                        // trailing dash is trimmed. For bytes=10- on 20 bytes it sends 10 bytes
                        // with Content-Range bytes 10-19/20.
                        long from = range == null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
                        if (range != null) { c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (b.Length - 1) + "/" + b.Length); }
                        c.Response.ContentLength64 = b.Length - from;
                        c.Response.OutputStream.Write(b, (int)from, (int)(b.Length - from));
                    }
                    c.Response.Close();
                }
            } catch (Exception) { }     // stopped
        }

        /// <summary>
        /// Closing the listener makes GetContext throw, which ends Serve's loop.
        /// </summary>
        public void Dispose() { http.Close(); }
    }
}
