/*
 * Holds the program's version as a compile-time constant.
 */
namespace LorriTo
{
    internal static class Qurilish
    {
        public const string Versiya = "2.0.39";
    }
}
