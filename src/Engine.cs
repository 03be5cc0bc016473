using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DalvoZo
{
    class Engine
    {
        public const string TempName = "_repair_temp";
        public const string RemovedName = "_removed_by_repair";

        public const string OwnName = "DalvoZo.exe";
        public const string IniName = "DalvoZo.ini";

        readonly string root;
        readonly string temp;
        readonly CancellationToken cancel;
        readonly Action<Progress> show;

        public bool DryRun;         // look, do not change
        public bool AlreadyUpdated; // we just downloaded this exe; do not do it again

        string baseUrl;
        string removedTo;           // one folder for everything this time, made up on the first move

        // For the progress bar only. counts takes back what a failed attempt had counted.
        long total, got;
        int lost;                   // downloads in a row that gave up, for all files together
        readonly Dictionary<string, long> counts = new Dictionary<string, long>();

        /// <summary>
        /// The real path, with links resolved, is kept so it can be compared with the paths that
        /// running programs report.
        /// </summary>
        public Engine(string rootFolder, CancellationToken c, Action<Progress> progress)
        {
            // No back slash on the end, or every check of a place in the folder would need one too.
            root = Native.RealPath(Path.GetFullPath(rootFolder)).TrimEnd('\\');
            temp = Path.Combine(root, TempName);
            cancel = c; show = progress;
        }

        // --------------------------------------------------- the whole thing

        public Result Run()
        {
            Result r = new Result();
            try { RunInner(r); }
            catch (OperationCanceledException) { r.Outcome = Outcome.Cancelled; r.Text = "Stopped. You can start again at any time; it goes on where it stopped."; }
            catch (Exception e) { r.Outcome = Outcome.Error; r.Text = "Something went wrong: " + e.Message; Log.Write(e.ToString()); }
            Log.Write("result " + r.Outcome + ": " + r.Text + (r.Failed.Count > 0 ? " Not repaired: " + string.Join("; ", r.Failed.ToArray()) : ""));
            return r;
        }

        void RunInner(Result r)
        {
            // ------------------------------------------------ check the place
            if (!LooksLikeGame(root)) { Set(r, Outcome.NotGameFolder, "This is not the game folder. Put DalvoZo.exe in the folder that has play.exe, then start it again."); return; }

            string game = RunningGame(root);
            if (game != null) { Set(r, Outcome.GameRunning, game + " is still running. Please close the game, then press Try again."); return; }

            // Opening the exes above would have failed, but then there would be no reason shown.
            if (!DryRun && !CanWrite(root)) { Set(r, Outcome.NotWritable, "Windows does not let this program change the game folder."); return; }

            // Copies of this exe that an earlier update of itself put aside.
            if (!DryRun) CleanOldSelf();

            Say("Getting the list of right files...", 0);
            byte[] raw = null; string asked = null;
            Manifest m = null;
            foreach (string u in Settings.Urls(root))
            {
                baseUrl = u;
                Log.Write("list from " + u);
                try { raw = GetList(u + "manifest.pcm"); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Write("no list: " + Why(e)); if (asked == null) asked = e.Message; continue; }
                // A refused list is logged and the next address is tried. If no address gives a
                // good list, the BadList text stays and is not replaced by NoServer.
                try { m = Manifest.Load(raw, "<RSAKeyValue><Modulus>iXIFlZAU0h3a5Ahzac8HiIrIvpImMPuWSHeY5VxUCfbWyOu7plKgz71vt4vZ29h75k0l31TQBPB7xMSChHKSDb5AYk6ihSZx610X8I3VHUXNos1qXTJlu73mtQm6IuYU11juOlBkeWGMXihkowTTyvE7X0ZdH+K5TPuPnqQVygr8wwNdKyuJx+FT1JKRlvB2iSeMcs8+T+Uya3AMKKat+Ax9b6ivapxZ+jhfRL4fYkPwhg2nZ65HOwWMmzky4TCfW3EhfVdyaAOmpJfiF83zPIFgSmzzhktPbUnFpxxcF8ZBxrvt4j5RX0lBr8I//x2IztzzsKL51xnBsAJv2JwQBIpyiwSVAff1TL6xkVZQpfpbFh5ug9y65uvfcRS4WbItlJuHHqM2ppik9laFUo8BrsuVQ9OO0SHhWRSeWSKYxO8ytdA/xBYj55THvP0g1wHGhoOcfBqRB6MAo71XUFXigR6GVZa22K+Shgs/oC2XnsxVkJ9l4d0TYwYtok0A7ZWv</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"); break; }
                catch (Exception e) { Log.Write("list refused: " + e.Message); Set(r, Outcome.BadList, "The list of right files was refused (" + e.Message + "). Nothing was changed. Please tell the staff."); }
            }
            // asked is still null only if no address was given at all.
            if (m == null) { if (r.Outcome != Outcome.BadList) Set(r, Outcome.NoServer, "The download server can't be reached. Check your internet and try again. Nothing was changed." + (asked == null ? " (No address is set.)" : "")); return; }

            r.Outcome = Outcome.AllFine; r.Text = "";
            r.Version = m.Version; r.OldVersion = ReadVersion(); r.Total = m.Files.Count;
            Log.Write("list version " + m.Version + ", this client " + r.OldVersion + ", " + m.Files.Count + " files");
            if (r.OldVersion > m.Version)
            {
                Set(r, Outcome.GameNewer, "Your game is newer (" + r.OldVersion + ") than the repair list (" + m.Version + "). Nothing was changed. Please try again later.");
                return;
            }

            // ------------------------------------- this program itself
            // Renaming the exe while it runs is the only way to change it, so it is done before
            // anything else, and then the tool restarts.
            FileRow self;
            // Only the exe in the game folder is updated. AlreadyUpdated stops a freshly started
            // exe that still does not match from updating itself again and again.
            if (!DryRun && !AlreadyUpdated && m.ByPath.TryGetValue(OwnName, out self) && RunsFromRoot() && !IsRight(self))
            {
                Say("Getting the newest repair tool...", 0);
                try
                {
                    // Plan checks the temp folder and sets the progress totals for this one file.
                    Plan(new List<FileRow> { self });
                    Fetch(self);
                    Install(self, TempFile(self), true);
                    Set(r, Outcome.RestartTool, "The repair tool was updated.");
                    return;              // the caller starts the exe again
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Write("own update failed: " + e.Message); }
            }

            // ------------------------------------------------ find what is wrong
            List<FileRow> bad = Check(m);
            List<string> extra = FindExtra(m);
            r.Bad = bad.Count;
            foreach (FileRow f in bad) Log.Write((File.Exists(Full(f.Path)) ? "changed " : "missing ") + f.Path);
            foreach (string e in extra) Log.Write("extra " + e);

            if (DryRun)
            {
                if (bad.Count + extra.Count > 0) Set(r, Outcome.NeedsRepair, bad.Count + " files are wrong or missing and " + extra.Count + " do not belong there. Nothing was changed (check only).");
                else Set(r, Outcome.AllFine, "All " + m.Files.Count.ToString("N0") + " files are fine.");
                return;
            }

            // Downloads come first, so if they stop for space or the connection, nothing has been
            // moved aside yet.
            if (bad.Count > 0) if (!Download(bad, r)) return;          // stop here, Result already said why

            foreach (string e in extra)
            {
                cancel.ThrowIfCancellationRequested();                 // Run turns this into a message, the move already made stays done
                try { MoveAway(e); r.Moved++; }
                catch (Exception ex) { r.Failed.Add(e + " (" + ex.Message + ")"); }
            }

            // Folders that are missing.
            foreach (string d in m.Folders)
            {
                // The made-up last part makes NoLinks check every part of d itself, because it
                // never checks the last part.
                try { NoLinks(d + "\\x"); Directory.CreateDirectory(Full(d)); }
                catch (Exception e) { Log.Write("folder " + d + ": " + e.Message); }   // told again when a file in it is missing
            }

            // With failures the version file is not written. The next run still sees the old
            // version and checks everything again.
            if (r.Failed.Count > 0)
            {
                game = RunningGame(root);       // Install may have failed because the game got into memory after the check
                Set(r, Outcome.Broken, r.Failed.Count + (r.Failed.Count == 1 ? " file" : " files") + " could not be repaired" + (r.Repaired > 0 ? " (" + r.Repaired + " were)" : "") + ". " + (game != null ? game + " is running. Close the game and try again." : "Please try again. If it stays like this, send DalvoZo.log to the staff."));
                return;
            }

            // The version file goes last.
            if (r.OldVersion != m.Version)
            {
                // Written under temp and then swapped in with Replace, so version.dat is never
                // half written.
                Directory.CreateDirectory(temp);
                string vf = Path.Combine(temp, "version.new");
                File.WriteAllBytes(vf, Encoding.ASCII.GetBytes(m.Version.ToString()));
                ClearReadOnly(Full("version.dat"));
                Native.Replace(vf, Full("version.dat"));
            }
            try { Directory.Delete(temp, true); } catch { }    // only pieces that came to nothing, the updates moved theirs

            bool version = r.OldVersion != m.Version;
            if (r.Repaired + r.Moved == 0 && !version) Set(r, Outcome.AllFine, "All " + m.Files.Count.ToString("N0") + " files are fine.");
            else
            {
                string s = r.Repaired == 0 ? "All " + m.Files.Count.ToString("N0") + " files are fine." : r.Repaired.ToString("N0") + (r.Repaired == 1 ? " file was repaired." : " files were repaired.");
                if (r.Moved > 0) s += " " + r.Moved + (r.Moved == 1 ? " file that does not belong to the game was" : " files that do not belong to the game were") + " moved to the folder " + RemovedName + ".";
                if (version) s += " Your game is now version " + m.Version + ".";
                Set(r, Outcome.Repaired, s);
            }
        }

        static void Set(Result r, Outcome o, string t) { r.Outcome = o; r.Text = t; }          // so a failure keeps its own words
        void Say(string t, double part) { show(new Progress { Text = t, Part = part }); }

        // The one place that turns a list name into a way on disk. A name with a .. in it, or an
        // absolute path, comes from outside the game folder. The list is signed so that should not happen.
        string Full(string rel)
        {
            string p = Path.GetFullPath(Path.Combine(root, rel));
            // root has no separator on the end, so adding one here keeps a neighbour such as
            // Game2 from passing as Game. The game folder itself is refused too.
            if (!p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("path outside the game folder");
            return p;
        }

        public static bool LooksLikeGame(string root)
        {
            return File.Exists(Path.Combine(root, "play.exe"))
                || Directory.Exists(Path.Combine(root, "Env_DX9"))
                || (Directory.Exists(Path.Combine(root, "ini")) && Directory.Exists(Path.Combine(root, "c3")));
        }

        // Only programs that live under this folder count. A game folder copied somewhere else, next
        // to the real one, must not stop the repair. And a live exe reached by its real path under a
        // link is still this game, so that does not count either. If Windows will not say where a
        // program is, there is a live exe in the folder and it cannot be told apart, so trust the files.
        public static string RunningGame(string root)
        {
            bool unknown = false;
            // A trailing separator, for the same reason as in Full.
            string folder = Native.RealPath(Path.GetFullPath(root)).TrimEnd('\\') + Path.DirectorySeparatorChar;
            foreach (string name in GameNames)
            {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(name))
                using (p)
                {
                    string path = Native.ProcessPath(p.Id);
                    if (path == null) { unknown = true; continue; }
                    if (Native.RealPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        return name == "Conquer" ? "The game" : name == "play" ? "The launcher (play.exe)" : name + ".exe";
                }
            }
            // A game that is on but not answering looks identical to one that is off. If a game exe
            // is there but cannot be written, something has it open, which in practice is a game
            // stuck somewhere before it could answer. Only the exe has to be there; the rest of a
            // game is files the repair is about to fix, and the client logs in without the
            // launcher, so a missing play.exe with everything else there is the game again.
            if (unknown) foreach (string rel in new[] { "Env_DX9\\Conquer.exe", "Env_DX8\\Conquer.exe", "play.exe" })
            {
                string p = Path.Combine(folder, rel);
                // A read-only exe can't be opened for writing anyway, so that failure would say
                // nothing about the game.
                if (!File.Exists(p) || (File.GetAttributes(p) & FileAttributes.ReadOnly) != 0) continue;
                try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete)) { } }
                catch (IOException) { return "The game"; }                      // sharing violation - something has it open
                catch (UnauthorizedAccessException) { }                         // no right to write, that tells nothing
            }
            return null;    // whether they are really the game is not known, the files are right or they get fixed
        }

        // --------------------------------------------------- checking

        static readonly string[] GameNames = { "Conquer", "play", "AutoP", "Update", "clipsaver" };

        public static bool CanWrite(string root)
        {
            foreach (string rel in new[] { "", "ini", "c3", "c3\\0001", "Env_DX9", "Env_DX8", "data" })
            {
                string d = Path.Combine(root, rel);
                if (!Directory.Exists(d)) continue;
                // The process id keeps two copies of the tool apart. DeleteOnClose removes the
                // test file as soon as it is closed. Folders that don't exist are skipped.
                string t = Path.Combine(d, "_repair_write_test_" + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp");
                try { using (new FileStream(t, FileMode.Create, FileAccess.Write, FileShare.None, 8, FileOptions.DeleteOnClose)) { } }
                catch { return false; }
            }
            return true;
        }

        int ReadVersion()
        {
            // A missing or unreadable version.dat reads as 0. It then differs from any other list
            // version, so the version file is written once all files are right.
            try { int v; return int.TryParse(File.ReadAllText(Full("version.dat")).Trim(), out v) ? v : 0; }
            catch { return 0; }
        }

        static string OwnPath { get { return Native.RealPath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); } }
        bool RunsFromRoot() { return string.Equals(OwnPath, Path.Combine(root, OwnName), StringComparison.OrdinalIgnoreCase); }

        void CleanOldSelf()
        {
            // Errors are ignored; a copy that is still running or locked is tried again on the
            // next run.
            try { foreach (string f in Directory.GetFiles(root, OwnName + ".old*")) File.Delete(f); } catch { }
        }

        // A file is right when its name is there, it has the right length and its SHA-256 is in
        // the signed list.
        bool IsRight(FileRow f)
        {
            string path = Full(f.Path);
            FileInfo info = new FileInfo(path);
            if (!info.Exists) return false;
            if (f.Keep) return true;        // something the program or the player wrote is not a mistake, see FileRow.Keep
            if (info.Length != f.Size) return false;
            if (f.Size == 0) return true;   // an empty file has nothing more to check
            using (SHA256 sha = new SHA256CryptoServiceProvider())
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan))
            {
                byte[] buf = new byte[256 * 1024]; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) { cancel.ThrowIfCancellationRequested(); sha.TransformBlock(buf, 0, n, null, 0); }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash) == f.Sha;
            }
        }

        List<FileRow> Check(Manifest m)
        {
            // Each worker writes only the slot of the index it drew, so the flags need no lock.
            bool[] wrong = new bool[m.Files.Count];
            int next = -1, done = 0; long bytes = 0, all = 1;
            // The workers only read files and flag entries, the rest happens on this thread afterwards.
            Exception stop = null;
            // Every file weighs its size plus 20000, so a run of small files still moves the bar.
            // The total starts at 1 so the division never hits zero: three empty files give 60001,
            // and all three checked give 60000.
            foreach (FileRow f in m.Files) all += f.Size + 20000;

            // Two to four readers, whatever the processor count: one core gives 2, sixteen give 4.
            Thread[] pool = new Thread[Math.Max(2, Math.Min(4, Environment.ProcessorCount))];
            for (int t = 0; t < pool.Length; t++)
            {
                pool[t] = new Thread(delegate ()
                {
                    int i; FileRow f;
                    while (stop == null && !cancel.IsCancellationRequested && (i = Interlocked.Increment(ref next)) < m.Files.Count)
                    {
                        f = m.Files[i];
                        try { wrong[i] = !IsRight(f); }
                        catch (OperationCanceledException) { return; }
                        catch (Exception e) { wrong[i] = true; Log.Write("can't read " + f.Path + ": " + e.Message); }
                        // Uses the same weight as the total above, so a finished check lands at
                        // total minus one.
                        Interlocked.Add(ref bytes, f.Size + 20000);
                        Interlocked.Increment(ref done);
                    }
                });
                pool[t].IsBackground = true;
                pool[t].Priority = ThreadPriority.BelowNormal;  // reading big files, the computer should stay usable during the check
                pool[t].Start();
            }
            foreach (Thread t in pool)
                while (!t.Join(150))
                    Say("Checking files: " + done.ToString("N0") + " of " + m.Files.Count.ToString("N0"),
                        (double)Interlocked.Read(ref bytes) / all);
            // Workers return quietly on a cancel and leave their remaining flags false, so this
            // throw has to come before the bad list is built from them.
            cancel.ThrowIfCancellationRequested();
            Say("Checking files: " + m.Files.Count.ToString("N0") + " of " + m.Files.Count.ToString("N0"), 1.0);

            List<FileRow> bad = new List<FileRow>();
            for (int i = 0; i < wrong.Length; i++) if (wrong[i]) bad.Add(m.Files[i]);
            return bad;
        }

        // --------------------------------------------------- stray files

        List<string> FindExtra(Manifest m)
        {
            List<string> extra = new List<string>();
            foreach (string d in m.StrictTrees)
            {
                if (!Directory.Exists(Full(d))) continue;
                Walk(m, d, extra);
            }
            foreach (string d in m.StrictPrograms)
            {
                if (!Directory.Exists(Full(d))) continue;
                foreach (string f in Directory.GetFiles(Full(d)))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    // Only program files count here, and only at the top of the folder. Other
                    // files are left alone.
                    if (ext != ".dll" && ext != ".exe" && ext != ".asi") continue;
                    string rel = d + "\\" + Path.GetFileName(f);
                    if (!m.ByPath.ContainsKey(rel)) extra.Add(rel);
                }
            }
            foreach (string rel in m.Forbidden) if (File.Exists(Full(rel))) extra.Add(rel);
            return extra;
        }

        void Walk(Manifest m, string dir, List<string> x)
        {
            foreach (string f in Directory.GetFiles(Full(dir))) { string rel = dir + "\\" + Path.GetFileName(f); if (!m.ByPath.ContainsKey(rel)) x.Add(rel); }
            foreach (string d in Directory.GetDirectories(Full(dir)))
            {
                // Linked folders are not entered, so the search for stray files stays inside the
                // game folder.
                if (Native.IsLink(d)) continue;
                Walk(m, dir + "\\" + Path.GetFileName(d), x);
            }
        }

        // Read-only, hidden and system are taken off before a file is replaced or moved.
        static void ClearReadOnly(string p)
        {
            if (File.Exists(p) && (File.GetAttributes(p) & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                File.SetAttributes(p, FileAttributes.Normal);
        }

        // A folder that is a link to somewhere else would send the repair there. Used before anything
        // is written, so such a link is reported instead of followed.
        void NoLinks(string rel)
        {
            string p = root;
            string[] parts = rel.Split('\\');
            for (int i = 0; i < parts.Length - 1; i++)          // the last part is the file itself, and that one must not be followed
            {
                p = Path.Combine(p, parts[i]);
                if (Native.IsLink(p)) throw new IOException("the folder " + parts[i] + " is a link to another place");
            }
        }

        // --------------------------------------------------- writing

        void Install(FileRow f, string from, bool last)
        {
            string to = Full(f.Path);
            NoLinks(f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            string part = from;
            // The GUID keeps the copy apart from the .new file and from other copies of it.
            if (!last) { part = from + "." + Guid.NewGuid().ToString("N") + ".copy"; File.Copy(from, part, true); }
            ClearReadOnly(to);                                  // Replace needs the old one not read-only
            if (string.Equals(to, OwnPath, StringComparison.OrdinalIgnoreCase))
            {
                // ReplaceFile refuses to touch the exe it is running from. You can rename a running
                // exe, so it is put aside first and NTFS lets it go on running from the new name.
                string old = to + ".old" + System.Diagnostics.Process.GetCurrentProcess().Id;
                // The process id in the old name keeps it apart from earlier ones. CleanOldSelf
                // deletes every OwnName.old* on the next run.
                File.Move(to, old);
                // If the new exe can't go in, the running one gets its name back, so the tool is
                // never left without its exe.
                try { Native.Replace(part, to); }
                catch { File.Move(old, to); throw; }
                return;
            }
            // Five tries in all, 300 ms apart; after the fifth the error goes up to the caller.
            for (int i = 0; ; i++) { try { Native.Replace(part, to); break; } catch { if (i == 4) throw; Thread.Sleep(300); } }
        }

        // A file that does not belong to the game is not deleted, the player is told which ones went.
        // All of one repair goes into one folder, not one for each file.
        void MoveAway(string rel)
        {
            NoLinks(rel);
            // Made once, on the first move, so every file moved in this run shares one dated
            // folder under RemovedName.
            if (removedTo == null) removedTo = RemovedName + "\\" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string to = Full(removedTo + "\\" + rel);
            // The place the file goes to is checked as well, so a link inside RemovedName can't
            // send it out of the game folder.
            NoLinks(removedTo + "\\" + rel);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            ClearReadOnly(Full(rel));
            File.Move(Full(rel), to);
            Log.Write("moved " + rel + " to " + removedTo);
        }

        /// <summary>
        /// Named by hash, so every place with the same content takes it from one file.
        /// </summary>
        string TempFile(FileRow f) { return Path.Combine(temp, f.Sha + ".new"); }

        /// <summary>
        /// lost is reset here, so each download run starts with a fresh count of downloads that
        /// gave up.
        /// </summary>
        void Plan(List<FileRow> rows) { if (Native.IsLink(temp)) throw new IOException("the folder " + TempName + " is a link to another place"); Directory.CreateDirectory(temp); total = got = 0; lost = 0; foreach (FileRow f in rows) total += f.BlobSize; }

        // --------------------------------------------------- downloading

        // Files with the same content are downloaded once and put in every place that needs them.
        bool Download(List<FileRow> bad, Result r)
        {
            Dictionary<string, List<FileRow>> byBlob = new Dictionary<string, List<FileRow>>();
            List<FileRow> jobs = new List<FileRow>();
            // Space needed is a 64 MB margin, plus every bad file at its full size, plus twice the
            // largest download and unpacked size together. Example: two bad 30 MB files sharing
            // one 10 MB download need 64 + 60 + 2 × 40 = 204 MB.
            long need = 64L * 1024 * 1024, biggest = 0;
            foreach (FileRow f in bad)
            {
                List<FileRow> same;
                // The first row with a given hash becomes the job; rows after it only add places
                // to put the same content.
                if (!byBlob.TryGetValue(f.Sha, out same)) { byBlob.Add(f.Sha, same = new List<FileRow>()); jobs.Add(f); biggest = Math.Max(biggest, f.BlobSize + f.Size); }
                same.Add(f);
                need += f.Size;
            }
            need += biggest * 2;
            long free = long.MaxValue;
            try { free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace; } catch { }
            if (free < need) { Set(r, Outcome.NoSpace, "There is not enough free space on drive " + Path.GetPathRoot(root) + " (" + Mb(need) + " MB needed). Nothing was changed."); return false; }

            Plan(jobs);
            int next = -1; object gate = new object();
            // Download is only called with at least one bad file, so there is at least one thread,
            // and never more than 6.
            Thread[] pool = new Thread[Math.Min(6, jobs.Count)];
            for (int t = 0; t < pool.Length; t++)
            {
                pool[t] = new Thread(delegate ()
                {
                    int i;
                    // lost is shared by all workers, so eight downloads in a row that gave up stop
                    // every thread. A finished download in Fetch puts it back to zero.
                    while (!cancel.IsCancellationRequested && lost < 8 && (i = Interlocked.Increment(ref next)) < jobs.Count)
                    {
                        FileRow job = jobs[i]; List<FileRow> places = byBlob[job.Sha];
                        try { Fetch(job); }
                        catch (OperationCanceledException) { return; }
                        catch (Exception e)
                        {
                            Log.Write("download " + job.BlobUrl + ": " + Why(e));
                            // r.Failed and r.Repaired are shared by the workers, so every change
                            // to them takes the gate.
                            lock (gate) foreach (FileRow f in places) r.Failed.Add(f.Path + " (" + e.Message + ")");
                            continue;
                        }
                        for (int k = 0; k < places.Count; k++)
                        {
                            // Only the last place gets the unpacked file itself. The places before
                            // it get a copy, so the file is still there for the next one.
                            try { Install(places[k], TempFile(job), k == places.Count - 1); lock (gate) r.Repaired++; }
                            catch (Exception e) { lock (gate) r.Failed.Add(places[k].Path + " (" + e.Message + ")"); }
                        }
                    }
                });
                pool[t].IsBackground = true;
                pool[t].Start();
            }
            foreach (Thread t in pool)
                while (!t.Join(150))
                    Say("Downloading: " + Mb(Interlocked.Read(ref got)) + " of " + Mb(total) + " MB",
                        total == 0 ? 1.0 : (double)Interlocked.Read(ref got) / total);
            cancel.ThrowIfCancellationRequested();
            // Files already put in place stay there. Their .part and .new files are named by hash,
            // so the next run finds them as right and does not fetch them again.
            if (lost >= 8) { Set(r, Outcome.NoServer, "The connection to the download server was lost. " + (r.Repaired > 0 ? r.Repaired + " files were repaired so far. " : "") + "Please try again; it goes on where it stopped."); return false; }
            Say("Downloading: " + Mb(total) + " of " + Mb(total) + " MB", 1.0);
            return true;
        }

        /// <summary>
        /// Under 100 MB it shows one decimal (1572864 bytes → "1.5"); from there on, whole MB with
        /// thousands grouping.
        /// </summary>
        static string Mb(long b) { double mb = b / 1048576.0; return mb.ToString(b < 100L * 1024 * 1024 ? "0.0" : "N0"); }

        // Goes on from the bytes a .part file already has. Content that does not match the list is
        // asked again with a changed address, three times at most.
        void Fetch(FileRow f)
        {
            // The part file is named by the hash, so a stopped run picks up the same file the next
            // time.
            string part = Path.Combine(temp, f.Sha + ".part");
            int wrongs = 0, fails = 0;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part longer than the download can't be continued, so it is dropped and fetched
                // again from byte 0.
                if (have > f.BlobSize) { File.Delete(part); have = 0; }
                // Takes back what the last attempt counted. GetPart counts the bytes already on
                // disk again, so got is never counted twice.
                Uncount(f.Sha);
                try
                {
                    // A part that is already complete from an earlier run is not asked for again,
                    // only unpacked.
                    if (have == f.BlobSize && have > 0) Count(f.Sha, have);
                    else GetPart(baseUrl + f.BlobUrl + (wrongs > 0 ? "?again=" + wrongs : ""), part, have, f.BlobSize);
                    if (new FileInfo(part).Length != f.BlobSize) throw new IOException("the download was cut");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    WebException we = e as WebException;
                    HttpWebResponse resp = we == null ? null : we.Response as HttpWebResponse;
                    int code = resp == null ? 0 : (int)resp.StatusCode;
                    if (resp != null) resp.Close();
                    // The server says the file is not there, so trying again would not help. The
                    // error goes up and becomes a failed file.
                    if (code == 404 || code == 403 || code == 410) throw new IOException("not on the download server (" + code + ")");
                    // 416 means the server refuses the range asked for, so the part is dropped and
                    // the next try starts from nothing.
                    if (code == 416) File.Delete(part);
                    long now = File.Exists(part) ? new FileInfo(part).Length : 0;
                    fails = now > have ? 0 : fails + 1;     // an attempt that brought bytes starts the count again
                    if (fails > 5) { Interlocked.Increment(ref lost); throw; }
                    Log.Write("again " + f.BlobUrl + " from byte " + now + ": " + Why(e));
                    // The wait is 200 ms after an attempt that brought bytes. Otherwise it is 1,
                    // 2, 4, then 8 s, and never more than 8 s. A cancel ends the wait at once.
                    if (cancel.WaitHandle.WaitOne(fails == 0 ? 200 : Math.Min(500 << fails, 8000))) throw new OperationCanceledException();
                    continue;
                }
                // Content that matches the list also resets the count of downloads that gave up.
                if (Unpack(f, part)) { File.Delete(part); Interlocked.Exchange(ref lost, 0); return; }
                File.Delete(part);
                Uncount(f.Sha);
                Log.Write("wrong content from the server: " + f.BlobUrl);
                // The changed address (?again=1, ?again=2) is meant to get past a cache that holds
                // bad content. After three wrong answers the file fails.
                if (++wrongs >= 3) break;
            }
            throw new IOException("the server sent a wrong file");
        }

        void Uncount(string sha)
        {
            lock (counts)
            {
                long n;
                if (counts.TryGetValue(sha, out n)) { counts.Remove(sha); Interlocked.Add(ref got, -n); }
            }
        }

        /// <summary>
        /// got is also read by the thread that shows progress without the lock, so it changes only
        /// through Interlocked.
        /// </summary>
        void Count(string sha, long n)
        {
            lock (counts)
            {
                long had; counts.TryGetValue(sha, out had);
                counts[sha] = had + n;
                Interlocked.Add(ref got, n);
            }
        }

        static HttpWebRequest Request(string url)
        {
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.UserAgent = "DalvoZo/1.0.0.0";
            q.Timeout = 20000; q.ReadWriteTimeout = 20000;
            q.KeepAlive = true;
            // No decompression, so the bytes on disk are exactly what the server stores. That way
            // their length matches BlobSize and a range offset points into the same bytes.
            q.AutomaticDecompression = DecompressionMethods.None;
            return q;
        }

        // The message with every inner one, and the socket error number where there is one.
        static string Why(Exception e)
        {
            string s = e.Message;
            for (Exception i = e.InnerException; i != null; i = i.InnerException)
            {
                System.Net.Sockets.SocketException se = i as System.Net.Sockets.SocketException;
                s += " <- " + i.Message + (se != null ? " [" + se.ErrorCode + "]" : "");
            }
            return s;
        }

        // The list is asked with the time on the end, so no cache in between gives an old one.
        byte[] GetList(string url)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // The time in ticks makes every request a new address.
                    HttpWebRequest q = Request(url + "?t=" + DateTime.UtcNow.Ticks);
                    using (cancel.Register(q.Abort))
                    using (WebResponse resp = q.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buf = new byte[65536]; int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            // The whole answer is held in memory, so it stops at 64 MB.
                            if (ms.Length > 64L * 1024 * 1024) throw new IOException("answer too big");
                        }
                        // ContentLength is -1 when the server does not send one, and then only the
                        // end of the stream counts.
                        if (resp.ContentLength >= 0 && ms.Length != resp.ContentLength) throw new IOException("the download was cut");
                        return ms.ToArray();
                    }
                }
                catch (Exception e)
                {
                    // An error answer such as 404 or 500 holds its connection until it is closed.
                    WebException we = e as WebException;
                    if (we != null && we.Response != null) we.Response.Close();
                    cancel.ThrowIfCancellationRequested();
                    if (tries == 2) throw;
                    // Three tries in all, with 700 ms and then 1400 ms between them.
                    if (cancel.WaitHandle.WaitOne(700 << tries)) throw new OperationCanceledException();
                }
            }
        }

        // A range that the server does not give back as asked starts the file again from nothing.
        void GetPart(string url, string part, long have, long size)
        {
            string sha = Path.GetFileNameWithoutExtension(part);
            HttpWebRequest q = Request(url);
            if (have > 0) q.AddRange(have);
            using (cancel.Register(q.Abort))
            {
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)q.GetResponse())
                    {
                        // Continue only when the answer is 206 and starts at exactly the byte
                        // asked. A 200 is the whole file from the start, and it overwrites the
                        // part.
                        bool resume = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent && (resp.Headers["Content-Range"] ?? "").StartsWith("bytes " + have + "-");
                        if (have > 0 && !resume) have = 0;
                        // The bytes already on disk count toward the bar again, after Fetch took
                        // them back.
                        if (have > 0) Count(sha, have);
                        using (Stream s = resp.GetResponseStream())
                        using (FileStream o = new FileStream(part, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buf = new byte[65536]; int n; long at = have;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                cancel.ThrowIfCancellationRequested();
                                at += n;
                                // Cuts off a server that sends more than the listed size. The part
                                // is deleted so the next try does not resume from it.
                                if (at > size) { o.Close(); File.Delete(part); throw new IOException("the server sent too much"); }
                                o.Write(buf, 0, n);
                                Count(sha, n);
                            }
                        }
                    }
                }
                catch (Exception) { cancel.ThrowIfCancellationRequested(); throw; }
            }
        }

        // The download may be packed with deflate. What comes out is checked against the list
        // before it can go in place.
        bool Unpack(FileRow f, string part)
        {
            string to = TempFile(f);
            try
            {
                using (SHA256 sha = new SHA256CryptoServiceProvider())
                using (FileStream raw = File.OpenRead(part))
                using (Stream s = f.Packed ? (Stream)new DeflateStream(raw, CompressionMode.Decompress) : raw)
                using (FileStream o = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[128 * 1024]; int n; long len = 0;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        len += n;
                        // Stops as soon as the unpacked output passes the listed size, so the
                        // unpacking can never write more than that.
                        if (len > f.Size) return false;
                        sha.TransformBlock(buf, 0, n, null, 0);
                        o.Write(buf, 0, n);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    // Both length and hash must match. A deflate stream that is broken throws
                    // InvalidDataException, and that counts as wrong content, which Fetch asks for
                    // again.
                    return len == f.Size && Hex(sha.Hash) == f.Sha;
                }
            }
            catch (InvalidDataException) { return false; }
        }

        /// <summary>
        /// Lowercase hex. The comparison with the list is case-sensitive, so the list has to use
        /// lowercase too.
        /// </summary>
        public static string Hex(byte[] b)
        {
            StringBuilder s = new StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }
    }
}
