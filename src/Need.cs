namespace DalvoZo {
    /// <summary>
    /// A program from Microsoft that the game needs.
    /// </summary>
    class Need {
        public string Name;
        public string Line;         // as the window lists it under "Programs the game needs:"
        public bool Ok;             // installed
        public string Installer;    // full path of its official installer in the game folder; null when it is not there
    }
}
