using System;
using System.IO;

namespace DalvoZo {
    /// <summary>
    /// DalvoZo.log in the game folder; the window's Details link opens it.
    /// </summary>
    static class Log {
        static readonly object gate = new object();

        // Called by several download threads at once; a log that can't be written is no reason to stop.
        public static void Write(string text) {
            try {
                lock (gate) File.AppendAllText(Path.Combine(Program.Root, "DalvoZo.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
            } catch { }
        }
    }
}
