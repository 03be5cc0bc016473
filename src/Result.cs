using System.Collections.Generic;

namespace DalvoZo {
    class Result {
        public Outcome Outcome;
        public string Text = "";
        public readonly List<string> Failed = new List<string>();   // files not repaired, each with the reason
        public int Version, OldVersion;                              // of the list, and of the game before
        public int Total, Bad, Moved, Repaired;                      // file counts
    }
}
