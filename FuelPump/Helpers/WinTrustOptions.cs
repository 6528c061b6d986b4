/*
 * The WinTrust values SignatureValidator puts into its WINTRUST_DATA (see the WinVerifyTrust
 * documentation).
 */
namespace FuelPump.Helpers
{
    enum VerificationOptions : uint
    {
        WTD_UI_NONE = 2,
    }

    enum UnionOptions : uint
    {
        WTD_CHOICE_FILE = 1,
    }

    enum RevocationOptions : uint
    {
        WTD_REVOKE_WHOLECHAIN = 1,
    }

    enum ActionOptions : uint
    {
        WTD_STATEACTION_VERIFY = 1,
        WTD_STATEACTION_CLOSE = 2,
    }

    enum ReturnFlags : uint
    {
        WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80,
    }
}
