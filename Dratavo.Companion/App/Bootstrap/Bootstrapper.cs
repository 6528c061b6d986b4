/*
 * Stub of the obfuscator's start-up hook that the original binary of this project carried (WoWBehavior
 * and DelegateBinder call it before anything else). It compiles and does nothing: what it set up is
 * not recovered (README, "Stand-ins", on the two stubs inside Dratavo.Companion).
 */
namespace App.Bootstrap
{
    internal static class Bootstrapper
    {
        internal static void Initialize()
        {
        }
    }
}
