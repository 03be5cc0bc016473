/*
 * Exercises Manifest, Settings and Options without any server. Lists must carry a valid signature,
 * be complete and name each file once. SafePath rejects a fixed set of bad names. DalvoZo.ini
 * addresses come first in order. Command-line switches survive a round trip through Again.
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace DalvoZo.Tests {
    // The signed file list, the paths it may name, the addresses it comes from, and the switches.
    public class ListTests {
        [Fact]
        public void SignedListLoadsAndAChangedOneIsRefused() {
            var l = new ListMaker();
            l.File("Data\\a.txt", "alpha", packed: true);
            l.Lines.Append("D|Logs\nS|Data\nP|bin\nX|bad.asi\n");
            var m = l.Load();
            Assert.Equal(5, m.Version);
            // ByPath is keyed by upper-cased path, so lookups ignore case.
            Assert.True(m.ByPath["DATA\\A.TXT"].Packed);
            // Each line kind lands in its own list: D in Folders, S in StrictTrees, P in
            // StrictPrograms, X in Forbidden.
            Assert.Equal(new[] { "Logs", "Data", "bin", "bad.asi" }, new[] { m.Folders[0], m.StrictTrees[0], m.StrictPrograms[0], m.Forbidden[0] });

            // Flipping one bit five bytes from the end alters the gzipped payload, so the
            // signature no longer matches.
            byte[] raw = l.Signed(); raw[raw.Length - 5] ^= 1;
            Assert.Throws<ManifestException>(() => Manifest.Load(raw, ListMaker.Key.ToXmlString(false)));
            using (var other = new RSACryptoServiceProvider(1024))
                Assert.Throws<ManifestException>(() => Manifest.Load(l.Signed(other), ListMaker.Key.ToXmlString(false)));
        }

        [Fact]
        public void ListsThatAreNotCompleteOrNameAFileTwiceAreRefused() {
            // a.txt and A.TXT name the same file once case is ignored, so the list is refused.
            var twice = new ListMaker(); twice.File("a.txt", "1"); twice.File("A.TXT", "2");
            Assert.Throws<ManifestException>(() => twice.Load());
            // A list with headers but no F lines is refused.
            var empty = new ListMaker();
            Assert.Throws<ManifestException>(() => empty.Load());
            // A format header above 1 is refused.
            var newer = new ListMaker(); newer.File("a.txt", "1"); newer.Lines.Replace("H|format|1", "H|format|2");
            Assert.Throws<ManifestException>(() => newer.Load());
        }

        [Fact]
        public void SafePathRefusesWhatLeavesTheFolderOrLandsOnAnotherFile() {
            Assert.Equal("Data\\a.txt", Manifest.SafePath("Data\\a.txt"));
            // Each entry breaks one rule: empty, climbing out, rooted, trailing or doubled
            // separator, dot segment, trailing dot or space, leading space, drive letter, forward
            // slash, wildcard, device name with or without extension, or 201 characters.
            foreach (var p in new[] { "", "..\\x", "\\x", "a\\", "a\\\\b", "a\\.\\b", "a.", "a ", " a", "C:\\x", "a/b", "a?", "NUL.txt", "com1", "LPT¹", "CONOUT$", new string('a', 201) })
                Assert.Throws<ManifestException>(() => Manifest.SafePath(p));
        }

        [Fact]
        public void AddressesFromTheIniComeFirstInOrderThenTheBuiltInOne() {
            using (var g = new GameFolder()) {
                // Comments, other keys, an empty key, ftp and the .invalid host are skipped. Case
                // and spaces around = do not matter, and a trailing slash is added. That makes the
                // last line a repeat of the first, kept once.
                g.Put("DalvoZo.ini", "; url=http://comment.test/\nURL = http://one.test/a\nmirror=http://other.test/\n=http://empty.test/\n"
                    + "url=ftp://ftp.test/\nurl=http://placeholder.invalid/\nurl=https://two.test/\nurl=http://one.test/a/\n");
                Assert.Equal(new[] { "http://one.test/a/", "https://two.test/", "https://game-downloads.example/client/" }, Settings.Urls(g.Root));
            }
        }

        [Fact]
        public void OptionsReadBackWhatAgainWrote() {
            // Switches match ignoring case, and /wait takes the next argument as a number.
            var o = new Options(new[] { "/CHECK", "/wait", "4321", "/updated", "/runtimes" });
            Assert.True(o.DryRun && o.Updated && o.RuntimesOnly && !o.Auto);
            Assert.Equal(4321, o.Wait);
            // Again() builds arguments for a rerun: it adds Auto, keeps DryRun and Updated, and
            // drops RuntimesOnly and the wait.
            var again = new Options(o.Again().Split(' '));
            Assert.True(again.Auto && again.DryRun && again.Updated && !again.RuntimesOnly);
            Assert.Equal(0, again.Wait);
            Assert.DoesNotContain("/check", new Options(new string[0]).Again());
        }
    }
}
