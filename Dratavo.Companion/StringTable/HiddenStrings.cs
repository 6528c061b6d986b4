/*
 * Stub of the obfuscator's hidden string table that WoWBehavior reads every literal from. It
 * decodes nothing: each call gives back the index as text, never a recovered string, so
 * WoWBehavior builds but cannot work (README, "Stand-ins", on the two stubs inside Dratavo.Companion).
 */
using System.Globalization;

namespace StringTable
{
    internal static class HiddenStrings
    {
        internal static string Get(int index)
        {
            return index.ToString(CultureInfo.InvariantCulture);
        }
    }
}
