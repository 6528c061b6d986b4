/*
 * Builds the install-library folder paths and Windows shell folder paths for this host, and makes
 * sure built-in Users can modify an install root. GetAllLibraryRoots puts the primary root under
 * Program Files (x86) first, then adds a secondary root for each other drive that is ready and of
 * an accepted type. The shell paths come from Environment.GetFolderPath or from a shell32 call
 * into a fixed-size buffer. EnsureDirectoryAllUsersPermissions reads the directory's ACL and
 * writes it back only when the required rule is absent. No mutable state is shared, so the members
 * can be called in any order.
 */
using System;
using System.IO;
using Amazon.MCP.Common.Contracts;
using Serilog;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Collections.Generic;

namespace Amazon.MCP.Plugin.PlatformServices_Windows.Models
{
    public class WindowsFileSystemDriver 
        :IOSDriver
    {
        /// <summary>
        /// Appended to the Program Files (x86) folder to form the primary library root.
        /// </summary>
        public const string PrimaryLibraryPathSubdir = "Fabrikam\\Games Library";
        /// <summary>
        /// Appended to each other drive's root; it holds the same text as the primary subpath, so
        /// the roots differ only by the drive.
        /// </summary>
        public const string SecondaryLibraryPathSubdir = "Fabrikam\\Games Library";

        /// <summary>
        /// Capacity of the buffer that SHGetSpecialFolderPath writes its path into.
        /// </summary>
        private const Int32 MAX_PATH = 260;
        private const Int32 CSIDL_COMMON_STARTMENU = 22;
        private const Int32 CSIDL_USER_STARTMENU = 11;

        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        public string GetPrimaryLibraryRoot()
        {
            // For example, a Program Files (x86) folder of C:\Program Files (x86) yields that
            // folder joined with the primary subpath.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), PrimaryLibraryPathSubdir);
        }

        public string GetSecondaryLibraryRoot(string pathRoot)
        {
            // A root such as D:\ gives D:\ followed by the subpath.
            return Path.Combine(pathRoot, SecondaryLibraryPathSubdir);
        }

        /// <summary>
        /// The primary root is always element 0, and the remaining entries follow the order of
        /// DriveInfo.GetDrives.
        /// </summary>
        public string[] GetAllLibraryRoots()
        {
            var paths = new List<string>();
            var primaryPath = GetPrimaryLibraryRoot();
            // Primary location is always returned
            paths.Add(primaryPath);

            // Get logical drives
            var primaryDrive = new DriveInfo(Path.GetPathRoot(primaryPath));
            // Drives are compared by Name, the root string such as C:\, which is taken from
            // Path.GetPathRoot of the primary path.
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                // Skip the drive with the primary install path on it
                if (primaryDrive.Name == d.Name)
                {
                    continue;
                }

                // Skip drives that are not valid search targets
                if (!d.IsReady || d.DriveType == DriveType.CDRom || d.DriveType == DriveType.Network || d.DriveType == DriveType.Ram)
                {
                    continue;
                }

                paths.Add(GetSecondaryLibraryRoot(d.RootDirectory.FullName));
            }

            return paths.ToArray();
        }

        public string AppPath => Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
        public string AppLocation => Path.Combine(AppPath, "TwitchGameInstaller.exe");
        public string AppRemoverLocation => Path.Combine(AppPath, "TwitchGameRemover.exe");
        public string UserDesktopPath => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        public string CommonDesktopPath => Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        /// <summary>
        /// Both start-menu paths point at the Programs subfolder under the folder the shell call
        /// returns for the given id.
        /// </summary>
        public string CommonStartMenuPath => getSpecialPath(CSIDL_COMMON_STARTMENU);
        public string UserStartMenuPath => getSpecialPath(CSIDL_USER_STARTMENU);
        
        private string getSpecialPath(Int32 pathId)
        {
            Log.Information($"WindowsFileSystemDriver.getSpecialPath({pathId})");
            StringBuilder path = new StringBuilder(MAX_PATH);
            // Passing false for fCreate means the folder is not created if it is missing.
            SHGetSpecialFolderPath(IntPtr.Zero, path, pathId, false);
            return Path.Combine(path.ToString(), "Programs");
        }

        /// <summary>
        /// Adds an inheritable Allow Modify rule for the built-in Users SID to the directory,
        /// unless an identical rule is already present.
        /// </summary>
        public void EnsureDirectoryAllUsersPermissions(string installRootDirectory)
        {
            DirectorySecurity security = Directory.GetAccessControl(installRootDirectory);
            FileSystemAccessRule requiredRule = new FileSystemAccessRule(
                                                            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                                            FileSystemRights.Modify,
                                                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                            PropagationFlags.None,
                                                            AccessControlType.Allow);
            // Both explicit and inherited rules are read, with identities as SIDs, so the
            // comparison below matches on the SID string.
            AuthorizationRuleCollection accessRules = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            bool foundRule = false;
            foreach (FileSystemAccessRule rule in accessRules)
            {
                if (rule != null)
                {
                    // All five properties must match exactly, so a broader rule such as
                    // FullControl for Users does not count and a Modify rule is still added.
                    if (rule.IdentityReference.Value == requiredRule.IdentityReference.Value &&
                        rule.FileSystemRights == requiredRule.FileSystemRights &&
                        rule.InheritanceFlags == requiredRule.InheritanceFlags &&
                        rule.PropagationFlags == requiredRule.PropagationFlags &&
                        rule.AccessControlType == requiredRule.AccessControlType)
                    {
                        foundRule = true;
                        break;
                    }
                }
            }
            if (!foundRule)
            {
                Log.Information($"Adding rule for all user access to Games Library root @ '{installRootDirectory}'");
                // AddAccessRule only changes the in-memory descriptor; nothing reaches the
                // directory until SetAccessControl writes it back.
                security.AddAccessRule(requiredRule);
                // Set the access control settings on the drectory.
                Directory.SetAccessControl(installRootDirectory, security);
            }
        }
    }
}
