/*
 * Strongly typed access to the installer's texts in UIStrings.resx, in the culture set on Culture
 * (the UI culture when none is set).
 */
using System.Globalization;
using System.Resources;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    public class UIStrings
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("Amazon.MCP.LauncherApp.UserInterface.UIStrings", typeof(UIStrings).Assembly));

        public static CultureInfo Culture { get; set; }

        public static string DB_Error => ResourceManager.GetString("DB_Error", Culture);
        public static string DB_ErrorDetailInstalling => ResourceManager.GetString("DB_ErrorDetailInstalling", Culture);
        public static string DB_ErrorDetailUpdating => ResourceManager.GetString("DB_ErrorDetailUpdating", Culture);
        public static string ERR_StartupFailure => ResourceManager.GetString("ERR_StartupFailure", Culture);
        public static string ERR_StartupFailureTitle => ResourceManager.GetString("ERR_StartupFailureTitle", Culture);
        public static string GEN_ParamsError => ResourceManager.GetString("GEN_ParamsError", Culture);
        public static string GEN_ParamsErrorTitle => ResourceManager.GetString("GEN_ParamsErrorTitle", Culture);
        public static string INSTCFG_ChooseLocationText => ResourceManager.GetString("INSTCFG_ChooseLocationText", Culture);
        public static string INSTCFG_ContactServerText => ResourceManager.GetString("INSTCFG_ContactServerText", Culture);
        public static string INSTCFG_CreateShortcutCheckboxText => ResourceManager.GetString("INSTCFG_CreateShortcutCheckboxText", Culture);
        public static string INSTCFG_DiskSpaceAvailableText => ResourceManager.GetString("INSTCFG_DiskSpaceAvailableText", Culture);
        public static string INSTCFG_DiskSpaceRequiredText => ResourceManager.GetString("INSTCFG_DiskSpaceRequiredText", Culture);
        public static string INSTCFG_DownloadBtn => ResourceManager.GetString("INSTCFG_DownloadBtn", Culture);
        public static string INSTCFG_InstallLocationText => ResourceManager.GetString("INSTCFG_InstallLocationText", Culture);
        public static string INSTCFG_ManifestErrorMsg => ResourceManager.GetString("INSTCFG_ManifestErrorMsg", Culture);
        public static string INSTCFG_ManifestErrorTitle => ResourceManager.GetString("INSTCFG_ManifestErrorTitle", Culture);
        public static string INSTCFG_NotEnoughDiskSpaceMsg => ResourceManager.GetString("INSTCFG_NotEnoughDiskSpaceMsg", Culture);
        public static string INSTCFG_NotEnoughDiskSpaceTitle => ResourceManager.GetString("INSTCFG_NotEnoughDiskSpaceTitle", Culture);
        public static string INSTCFG_RetrievingDiskSpace => ResourceManager.GetString("INSTCFG_RetrievingDiskSpace", Culture);
        public static string INSTCFG_SpaceAvailMB => ResourceManager.GetString("INSTCFG_SpaceAvailMB", Culture);
        public static string INSTCOMP_Ready => ResourceManager.GetString("INSTCOMP_Ready", Culture);
        public static string INSTPROG_CalculatingTimeRemaining => ResourceManager.GetString("INSTPROG_CalculatingTimeRemaining", Culture);
        public static string INSTPROG_DownloadProgress => ResourceManager.GetString("INSTPROG_DownloadProgress", Culture);
        public static string INSTPROG_InstallingShortcuts => ResourceManager.GetString("INSTPROG_InstallingShortcuts", Culture);
        public static string INSTPROG_ManifestFailureRetry => ResourceManager.GetString("INSTPROG_ManifestFailureRetry", Culture);
        public static string INSTPROG_ManifestFailureRetryPlural => ResourceManager.GetString("INSTPROG_ManifestFailureRetryPlural", Culture);
        public static string INSTPROG_MinimizeBtn => ResourceManager.GetString("INSTPROG_MinimizeBtn", Culture);
        public static string INSTPROG_PreparingDownload => ResourceManager.GetString("INSTPROG_PreparingDownload", Culture);
        public static string INSTPROG_SelectedGameText => ResourceManager.GetString("INSTPROG_SelectedGameText", Culture);
        public static string INSTPROG_StartingInstall => ResourceManager.GetString("INSTPROG_StartingInstall", Culture);
        public static string INSTPROG_StartingUpdate => ResourceManager.GetString("INSTPROG_StartingUpdate", Culture);
        public static string INSTPROG_TimeRemainingMinAndSeconds => ResourceManager.GetString("INSTPROG_TimeRemainingMinAndSeconds", Culture);
        public static string INST_CancelInstallAndReturnToLibary => ResourceManager.GetString("INST_CancelInstallAndReturnToLibary", Culture);
        public static string LNCH_Cant_UAC_Msg => ResourceManager.GetString("LNCH_Cant_UAC_Msg", Culture);
        public static string LNCH_Cant_UAC_Title => ResourceManager.GetString("LNCH_Cant_UAC_Title", Culture);
        public static string MAIN_ConfirmQuitDuringInstallUpdate => ResourceManager.GetString("MAIN_ConfirmQuitDuringInstallUpdate", Culture);
        public static string STD_CancelBtn => ResourceManager.GetString("STD_CancelBtn", Culture);
        public static string STD_ExitBtn => ResourceManager.GetString("STD_ExitBtn", Culture);
        public static string STD_NoBtn => ResourceManager.GetString("STD_NoBtn", Culture);
        public static string STD_OkBtn => ResourceManager.GetString("STD_OkBtn", Culture);
        public static string STD_PlayBtn => ResourceManager.GetString("STD_PlayBtn", Culture);
        public static string STD_YesBtn => ResourceManager.GetString("STD_YesBtn", Culture);
        public static string UPDT_Progress => ResourceManager.GetString("UPDT_Progress", Culture);
        public static string UPDT_Ready => ResourceManager.GetString("UPDT_Ready", Culture);
        public static string UPDT_WhenFinishMsg => ResourceManager.GetString("UPDT_WhenFinishMsg", Culture);
        public static string WND_DefaultTitle => ResourceManager.GetString("WND_DefaultTitle", Culture);
    }
}
