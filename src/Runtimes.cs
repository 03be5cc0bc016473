using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DalvoZo {
    /// <summary>
    /// The programs from Microsoft that the game needs; they take no part in the file check.
    /// </summary>
    static class Runtimes {
        const string VcName = "Microsoft Visual C++ 2015-2022 Redistributable (x86)";
        const string VcKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
        const string VcInstaller = "vc_redist.x86.exe", VcArgs = "/install /quiet /norestart";

        public static List<Need> Check(string root) {
            var n = new Need { Name = VcName };
            // The 32-bit view, where the x86 runtime has its key on 64-bit Windows too.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var k = hklm.OpenSubKey(VcKey))
                n.Ok = k != null && 1.Equals(k.GetValue("Installed"));
            string exe = Path.Combine(root, VcInstaller);
            if (File.Exists(exe)) n.Installer = exe;
            n.Line = VcName + (n.Ok ? ": installed" : n.Installer != null ? ": missing" : ": missing, and its installer is not in the game folder");
            return new List<Need> { n };
        }

        // 0 when all went through, 3010 when one asks for a restart, else the first failing code.
        public static int Install(string root, List<Need> needs, bool dryRun) {
            int result = 0;
            foreach (var n in needs) {
                if (n.Ok || n.Installer == null) continue;
                if (dryRun) { Log.Write("check only, not run: " + n.Installer + " " + VcArgs); continue; }
                int code;
                try {
                    var psi = new ProcessStartInfo(n.Installer, VcArgs);
                    psi.UseShellExecute = true; psi.Verb = "runas"; psi.WorkingDirectory = root;
                    using (var p = Process.Start(psi)) { p.WaitForExit(); code = p.ExitCode; }
                } catch (Win32Exception) { code = 1223; }      // the player declined the consent prompt
                Log.Write(n.Installer + " ended with " + code);
                if (result == 0 || (result == 3010 && code != 0)) result = code;
            }
            return result;
        }

        public static string InstallText(int code) {
            if (code == 0) return "The program from Microsoft was installed.";
            if (code == 3010) return "The program from Microsoft was installed. Restart Windows before you play.";
            if (code == 1223) return "The installation was cancelled.";
            return "The installer stopped with code " + code + ".";
        }
    }
}
