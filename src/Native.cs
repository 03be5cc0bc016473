using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DalvoZo {
    /// <summary>
    /// Windows calls, with a plain way for Mono, where kernel32 is missing.
    /// </summary>
    static class Native {
        static readonly bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int size, int flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        // The path with links and junctions resolved; the path as given when that can't be told.
        public static string RealPath(string path) {
            if (!windows) return path;
            // No access asked and backup semantics, so folders open too.
            using (var h = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x02000000, IntPtr.Zero)) {
                if (h.IsInvalid) return path;
                var s = new StringBuilder(1024);
                int n = GetFinalPathNameByHandle(h, s, s.Capacity, 0);
                if (n <= 0 || n >= s.Capacity) return path;
                string r = s.ToString();
                if (r.StartsWith(@"\\?\UNC\")) return @"\" + r.Substring(7);
                return r.StartsWith(@"\\?\") ? r.Substring(4) : r;
            }
        }

        // The exe of a running process; null when it can't be told.
        public static string ProcessPath(int pid) {
            if (!windows) {
                try { using (var p = Process.GetProcessById(pid)) return p.MainModule.FileName; }
                catch { return null; }
            }
            // PROCESS_QUERY_LIMITED_INFORMATION is also granted for elevated processes.
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                var s = new StringBuilder(1024); int n = s.Capacity;
                return QueryFullProcessImageName(h, 0, s, ref n) ? s.ToString(0, n) : null;
            } finally { CloseHandle(h); }
        }

        // A symbolic link or junction; a path that isn't there is no link.
        public static bool IsLink(string path) {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        // Puts from in the place of to in one step.
        public static void Replace(string from, string to) {
            if (File.Exists(to)) File.Replace(from, to, null);
            else File.Move(from, to);
        }

        public static bool IsAdmin() {
            using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
