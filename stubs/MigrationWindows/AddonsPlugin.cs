/*
 * Stand-in for the old (v5) client's add-ons plug-in, which the client's migration library
 * (MigrationWindows.dll) carries. Its MigrateV5Login moved the v5 client's sign-in into this
 * client; the stand-in has no v5 sign-in to move, so it does nothing.
 */
namespace DratavoClient.Plugins.Addons
{
    public class AddonsPlugin
    {
        public static void MigrateV5Login()
        {
        }
    }
}
