/*
 * Holds an Editability verdict, detail text and milliseconds, starting at -1.
 */
namespace Fenlator {
    internal enum Editability { Unknown, Editable, ReadOnly }

    internal class ProbeResult {
        public Editability Where;
        public string Detail = "";
        public int Ms = -1;
    }
}
