using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DalvoZo {
    static class Program {
        // the folder that holds the running DalvoZo.exe, which is the game folder
        public static readonly string Root = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));

        [STAThread]
        static int Main(string[] args) {
            var o = new Options(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runtimes-only mode lists the runtimes at once; otherwise the list comes after the check.
            var form = new MainForm(o, o.RuntimesOnly ? Runtimes.Check(Root) : null);
            Application.Run(form);
            // The tool updated itself: the new exe carries the job on.
            if (form.StartAgain != null) {
                try { using (Process.Start(Path.Combine(Root, Engine.OwnName), form.StartAgain)) { } }
                catch (Exception e) { Log.Write("restart: " + e.Message); }
            }
            return form.Code;
        }
    }
}
