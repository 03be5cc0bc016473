namespace DalvoZo {
    /// <summary>
    /// The value is the exit code of the program.
    /// </summary>
    enum Outcome {
        AllFine = 0, Repaired = 1, Cancelled = 2, GameRunning = 3, Error = 4, BadList = 5, NoServer = 6,
        GameNewer = 7, NotWritable = 8, NotGameFolder = 9, RestartTool = 10, NeedsRepair = 11, Broken = 12, NoSpace = 13
    }
}
