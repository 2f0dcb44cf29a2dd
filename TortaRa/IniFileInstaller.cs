/*
 * Installer event handlers that manage a TortaRa.ini file. After install, they write the installed
 * assembly's path and version into an EvviRio folder under the user profile, then copy that file
 * to the same folder under the all-users profile. Uninstall and rollback delete both copies. Both
 * folder paths are fixed once in the constructor, so every handler works on the same two
 * directories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace TortaRa
{
    [RunInstaller(true)]


    public partial class IniFileInstaller : Installer
    {
        const string iniFileName = "TortaRa.ini";

        DirectoryInfo userProfilePath;
        DirectoryInfo allUsersProfilePath;

        public IniFileInstaller()
        {
            InitializeComponent();
            AfterInstall += this.DoAfterInstall;
            BeforeRollback += this.DoBeforeRollback;
            AfterUninstall += this.DoAfterUninstall;
            // Path.Combine throws when an environment variable is missing and the lookup returns
            // null, so construction would fail.
            userProfilePath = new DirectoryInfo(Path.Combine(Environment.GetEnvironmentVariable("userprofile"), "EvviRio"));
            allUsersProfilePath = new DirectoryInfo(Path.Combine(Environment.GetEnvironmentVariable("allusersprofile"), "EvviRio"));
        }

        private void DoAfterUninstall(object sender, InstallEventArgs e)
        {
            DeleteIniFiles();
        }

        private void DoBeforeRollback(object sender, InstallEventArgs e)
        {
            DeleteIniFiles();
        }

        private void DoAfterInstall(object sender, InstallEventArgs e)
        {
            // DirectoryInfo.Create does nothing if the folder already exists, so installing over
            // an earlier install does not fail here.
            userProfilePath.Create();
            allUsersProfilePath.Create();

            FileInfo iniFile = new FileInfo(Path.Combine(userProfilePath.FullName, iniFileName));
            using (StreamWriter sw = new StreamWriter(iniFile.FullName))
            {
                sw.WriteLine("[TortaRa]");
                // EXE holds the full path of the assembly as installed, and TortaRaVersion holds its
                // assembly version.
                sw.WriteLine("EXE=" + Assembly.GetExecutingAssembly().Location);
                // Write rather than WriteLine, so no newline follows the last key.
                sw.Write("TortaRaVersion=" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }

            // The copy is taken after the writer is disposed, so the all-users file gets the full
            // content. The true argument overwrites a file left by an earlier install.
            iniFile.CopyTo(Path.Combine(allUsersProfilePath.FullName, iniFileName), true);
        }

        private void DeleteIniFiles()
        {
            // Only the first match is deleted, and a missing file or folder is skipped rather than
            // treated as an error.
            FileInfo[] iniFiles = allUsersProfilePath.Exists ? allUsersProfilePath.GetFiles(iniFileName) : new FileInfo[0];
            if (iniFiles.Length > 0) iniFiles[0].Delete();

            iniFiles = userProfilePath.Exists ? userProfilePath.GetFiles(iniFileName) : new FileInfo[0];
            if (iniFiles.Length > 0) iniFiles[0].Delete();
        }
    }
}
