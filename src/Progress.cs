/*
 * Holds a status message and the fraction completed for reporting.
 */
namespace DalvoZo {
    class Progress {
        public string Text;
        public double Part;     // 0 to 1
    }
}
