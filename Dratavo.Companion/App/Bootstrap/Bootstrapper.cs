/*
 * Stub of the obfuscator's start-up hook that the original binary of this part carried (WoWBehavior
 * and DelegateBinder call it before anything else). It compiles and does nothing: what it set up is
 * not recovered (README, "Stand-ins", on the two stubs inside 003).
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
