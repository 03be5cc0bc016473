using System;

namespace DalvoZo {
    /// <summary>
    /// Switches: /auto, /check, /wait PID, /updated, /runtimes, in any case.
    /// </summary>
    class Options {
        public bool Auto;           // start verifying at once
        public bool DryRun;         // check only, change nothing
        public int Wait;            // id of a game process to wait for; 0 for none
        public bool Updated;        // this copy was just started by the update of itself
        public bool RuntimesOnly;   // only offer the missing runtimes

        public Options(string[] args) {
            for (int i = 0; i < args.Length; i++) {
                switch (args[i].ToLowerInvariant()) {
                    case "/auto": Auto = true; break;
                    case "/check": DryRun = true; break;
                    case "/updated": Updated = true; break;
                    case "/runtimes": RuntimesOnly = true; break;
                    case "/wait": if (i + 1 < args.Length) int.TryParse(args[++i], out Wait); break;
                    default: Log.Write("switch not known: " + args[i]); break;
                }
            }
        }

        // The switches that let a new copy carry the same job on by itself. The wait is over by
        // then, so it is not handed on.
        public string Again() {
            return "/auto" + (DryRun ? " /check" : "") + (Updated ? " /updated" : "");
        }
    }
}
