/*
 * Runs the updater engine against a throwaway game folder and a loopback HTTP server. NewEngine
 * points a new engine at the server by writing its private baseUrl field, and Call invokes private
 * step methods by name. This lets Check, Download, FindExtra and MoveAway be tested apart from
 * Run. Each test builds a signed list with ListMaker and copies the matching blobs into the
 * server. It then asserts on the folder's files and on the requests the server logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace DalvoZo.Tests {
    // Engine.Run up to the signature check, then the steps behind it, reached directly.
    public class EngineTests {
        /// <summary>
        /// The progress callback is ignored. The field name must match Engine's own, or GetField
        /// returns null and SetValue throws a NullReferenceException.
        /// </summary>
        static Engine NewEngine(GameFolder g, TestServer s) {
            var e = new Engine(g.Root, CancellationToken.None, p => { });
            typeof(Engine).GetField("baseUrl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(e, s.Url);
            return e;
        }
        /// <summary>
        /// Reflection wraps any exception from the step in TargetInvocationException. Rethrowing
        /// the inner one lets Assert.Throws and failure messages see the engine's own exception
        /// type.
        /// </summary>
        static object Call(Engine e, string step, params object[] args) {
            try { return typeof(Engine).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(e, args); }
            catch (TargetInvocationException x) { throw x.InnerException; }
        }
        /// <summary>
        /// An empty result means every listed file is present and matches, which the download test
        /// relies on after repairing.
        /// </summary>
        static List<FileRow> Bad(Engine e, Manifest m) { return (List<FileRow>)Call(e, "Check", m); }

        [Fact]
        public void RunRefusesAFolderWithoutTheGame() {
            // GameFolder(game: false) leaves out play.exe, the file that makes a temp folder pass
            // as the game's.
            using (var g = new GameFolder(game: false))
                Assert.Equal(Outcome.NotGameFolder, new Engine(g.Root, CancellationToken.None, p => { }).Run().Outcome);
        }

        [Fact]
        public void RunWithNoServerSaysSoAndACheckOnlyRunChangesNothing() {
            // The server here is never given any files. It is created only so its static
            // constructor has routed requests to a proxy on a closed port. With no DalvoZo.ini the
            // built-in address is the one used, so both runs end with NoServer.
            using (new TestServer())
            using (var g = new GameFolder()) {
                // The dry run must leave this leftover copy in place, but the real run is expected
                // to delete it even though no server answers.
                g.Put("DalvoZo.exe.old77", "old copy");
                var check = new Engine(g.Root, CancellationToken.None, p => { }) { DryRun = true }.Run();
                Assert.Equal(Outcome.NoServer, check.Outcome);
                // Only play.exe and the leftover may remain after the dry run, so no temp or
                // removal folder may appear.
                Assert.Equal(new[] { "DalvoZo.exe.old77", "play.exe" }, Directory.GetFileSystemEntries(g.Root).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal(Outcome.NoServer, new Engine(g.Root, CancellationToken.None, p => { }).Run().Outcome);
                Assert.Null(g.Read("DalvoZo.exe.old77"));
            }
        }

        [Fact]
        public void RunRefusesAListSignedWithAnotherKey() {
            // The list is signed with the test key rather than the engine's, so Run must stop at
            // BadList and mention the signature.
            using (var s = new TestServer())
            using (var g = new GameFolder()) {
                var l = new ListMaker(); l.File("a.txt", "a");
                s.Files["/manifest.pcm"] = l.Signed();
                g.Put("DalvoZo.ini", "url=" + s.Url);
                var r = new Engine(g.Root, CancellationToken.None, p => { }).Run();
                Assert.Equal(Outcome.BadList, r.Outcome);
                Assert.Contains("signature", r.Text);
                // The list URL carries a ?t= query, so the test matches by prefix. The server
                // still serves it by path because that exact query is not a key in Files.
                Assert.Contains(s.Asked, a => a.StartsWith("/manifest.pcm?t="));
            }
        }

        [Fact]
        public void CheckFindsMissingAndChangedFiles() {
            using (var s = new TestServer())
            using (var g = new GameFolder()) {
                var l = new ListMaker();
                l.File("Data\\right.txt", "right"); l.File("Data\\missing.txt", "missing");
                // kept.ini has the k flag and differs locally, yet is not reported. The expected
                // rows follow list order, missing before changed.
                l.File("Data\\changed.txt", "12345"); l.File("kept.ini", "original", flags: "k");
                g.Put("Data\\right.txt", "right"); g.Put("Data\\changed.txt", "54321"); g.Put("kept.ini", "the player's own");
                Assert.Equal(new[] { "Data\\missing.txt", "Data\\changed.txt" }, Bad(NewEngine(g, s), l.Load()).Select(f => f.Path));
            }
        }

        [Fact]
        public void DownloadPutsTheContentInEveryPlaceThatSharesIt() {
            using (var s = new TestServer())
            using (var g = new GameFolder()) {
                var l = new ListMaker();
                // Both packed rows hash the same content, so they share one .z blob key. Only two
                // requests are expected: the shared packed blob and raw.dat.
                l.File("one\\same.dat", "shared packed content", packed: true);
                l.File("two\\same.dat", "shared packed content", packed: true);
                l.File("raw.dat", "raw content");
                foreach (var b in l.Blobs) s.Files[b.Key] = b.Value;
                var e = NewEngine(g, s); var m = l.Load(); var r = new Result();
                // Repaired counts places written (3), not requests made (2).
                Assert.True((bool)Call(e, "Download", Bad(e, m), r));
                Assert.Equal(3, r.Repaired);
                Assert.Equal(new[] { "shared packed content", "shared packed content", "raw content" }, new[] { g.Read("one\\same.dat"), g.Read("two\\same.dat"), g.Read("raw.dat") });
                Assert.Equal(2, s.Asked.Count);
                // A second Check on the same manifest finds nothing left to repair.
                Assert.Empty(Bad(e, m));
            }
        }

        [Fact]
        public void DownloadResumesAPartWithARange() {
            using (var s = new TestServer())
            using (var g = new GameFolder()) {
                var l = new ListMaker();
                // sha covers the full 20 bytes, and the .part file named after it holds the first
                // 10.
                string sha = l.File("big.dat", "0123456789abcdefghij");
                foreach (var b in l.Blobs) s.Files[b.Key] = b.Value;
                g.Put("_repair_temp\\" + sha + ".part", "0123456789");
                var e = NewEngine(g, s); var m = l.Load();
                Assert.True((bool)Call(e, "Download", Bad(e, m), new Result()));
                Assert.Equal("0123456789abcdefghij", g.Read("big.dat"));
                // The single request asks for "bytes=10-", the part file's length. The server
                // answers 206 with bytes 10 to 19, which complete the file.
                Assert.Equal(new[] { "/blobs/" + sha.Substring(0, 2) + "/" + sha + ".raw bytes=10-" }, s.Asked);
            }
        }

        [Fact]
        public void DownloadAsksAgainOnWrongContentAndGivesUpOn404() {
            using (var s = new TestServer())
            using (var g = new GameFolder()) {
                var l = new ListMaker();
                string sha = l.File("cached.dat", "the right bytes");
                string url = "/blobs/" + sha.Substring(0, 2) + "/" + sha + ".raw";
                // The stale bytes are 15 long, the same length as "the right bytes", so only the
                // hash can tell them apart.
                s.Files[url] = System.Text.Encoding.UTF8.GetBytes("a stale copy!!!");
                // The test server prefers a path-and-query match, so the retry with ?again=1 gets
                // the real blob.
                s.Files[url + "?again=1"] = l.Blobs[url];
                // This blob is never copied into s.Files, so its request gets a 404.
                l.File("gone.dat", "not on the server");
                var e = NewEngine(g, s); var m = l.Load(); var r = new Result();
                Assert.True((bool)Call(e, "Download", Bad(e, m), r));
                Assert.Equal("the right bytes", g.Read("cached.dat"));
                // The retry sends no Range header, so its logged entry ends in a space.
                Assert.Contains(url + "?again=1 ", s.Asked);
                Assert.Equal(1, r.Repaired);
                Assert.StartsWith("gone.dat (not on the download server (404))", Assert.Single(r.Failed));
            }
        }

        [Fact]
        public void StrayFilesAreMovedAside() {
            using (var s = new TestServer())
            using (var g = new GameFolder()) {
                var l = new ListMaker();
                l.File("Data\\a.txt", "a"); l.File("bin\\game.dll", "dll");
                // S marks a tree where any unlisted file is stray, and P a folder where only
                // unlisted programs are: hook.dll goes, readme.txt stays. X names a forbidden
                // file, here once present and once absent.
                l.Lines.Append("S|Data\nP|bin\nX|bad.asi\nX|absent.asi\n");
                foreach (var f in new[] { "Data\\a.txt", "Data\\stray.txt", "Data\\deep\\stray.dat", "bin\\game.dll", "bin\\hook.dll", "bin\\readme.txt", "bad.asi" }) g.Put(f, f);
                var e = NewEngine(g, s);
                var extra = (List<string>)Call(e, "FindExtra", l.Load());
                // Both sides are sorted, so the test does not depend on the order FindExtra walks
                // the folder.
                Assert.Equal(new[] { "Data\\deep\\stray.dat", "Data\\stray.txt", "bad.asi", "bin\\hook.dll" }.OrderBy(x => x), extra.OrderBy(x => x));
                foreach (var x in extra) Call(e, "MoveAway", x);
                // Every moved file is expected under one new folder inside _removed_by_repair,
                // keeping its relative path.
                var moved = Directory.GetDirectories(g.At("_removed_by_repair")).Single();
                Assert.Equal("Data\\deep\\stray.dat", File.ReadAllText(Path.Combine(moved, "Data", "deep", "stray.dat")));
                Assert.Null(g.Read("bad.asi"));
                Assert.Equal("bin\\readme.txt", g.Read("bin\\readme.txt"));
            }
        }
    }
}
