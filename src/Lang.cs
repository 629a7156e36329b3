/*
 * Holds a language Code with its Vi and En strings, fixed at construction.
 */
namespace Fenlator
{
    internal class Lang
    {
        public readonly string Code;
        public readonly string Vi, En;
        public Lang(string code, string vi, string en) { Code = code; Vi = vi; En = en; }
    }
}
