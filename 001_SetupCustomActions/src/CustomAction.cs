using System;
using System.IO;
using System.Linq;
using WixToolset.Dtf.WindowsInstaller;

namespace Setup.CustomActions
{
    public class CustomAction
    {
        [CustomAction]
        public static ActionResult MigrateScriptsAndModules(Session session)
        {
            // Any exception fails the action. Files moved before the error stay in the target.
            try
            {
                session.Log("Migrating files from 'powerEvents' to 'Client Customizations' directory...");

                var powerEventsDir = new DirectoryInfo(session["CURRENT_POWEREVENTS_INSTALLDIR"]);
                var clientCustomizationsDir = new DirectoryInfo(session["CLIENT_CUSTOMIZATIONS"]);

                // Move all files and sub-directories from 'Events' sub-directory to 'Client Customizations' directory
                MoveFilesRecursively(Path.Combine(powerEventsDir.FullName, "Events"), clientCustomizationsDir.FullName);

                // Move all files and sub-directories from 'Modules' sub-directory to 'Modules' in 'Client Customizations' directory
                MoveFilesRecursively(Path.Combine(powerEventsDir.FullName, "Modules"), Path.Combine(clientCustomizationsDir.FullName, "Modules"));

                // Remove empty directories
                RemoveEmptySubDirectories(powerEventsDir);

                // If 'powerEvents' directory is empty after moving files and removing empty directories, remove it
                if (powerEventsDir.GetFileSystemInfos().Length == 0)
                {
                    powerEventsDir.Delete();
                }

                // Set 'INSTALLDIR' for default scripts
                SetInstallDirForDefaultScripts(clientCustomizationsDir, session);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Exception when migrating files from 'powerEvents' to 'Client Customizations' directory: {0}", ex);

                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// A missing sourcePath, for example with no 'Modules' folder, has nothing to move; the
        /// target directory is still created.
        /// </summary>
        private static void MoveFilesRecursively(string sourcePath, string targetPath)
        {
            // Create target directory
            Directory.CreateDirectory(targetPath);

            if (!Directory.Exists(sourcePath))
            {
                return;
            }

            // Create all sub-directories of source directory in target directory
            foreach (var directory in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Replace swaps every occurrence of sourcePath, so a path that repeats the source
                // text deeper down is rewritten there too; this holds only while sourcePath
                // appears once.
                Directory.CreateDirectory(directory.Replace(sourcePath, targetPath));
            }

            // Move all files from source directory and sub-directories that don't exist in target directory
            foreach (var file in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                var targetFile = file.Replace(sourcePath, targetPath);

                // Files already present in the target are kept as they are, and the source copy
                // stays behind, so its folder is not empty and survives the cleanup below.
                if (!File.Exists(targetFile))
                {
                    File.Move(file, targetFile);
                }
            }
        }

        /// <summary>
        /// Depth-first: children are emptied before their parent is tested, so a chain of folders
        /// holding only empty folders is removed in one pass. The root itself is never deleted
        /// here.
        /// </summary>
        private static void RemoveEmptySubDirectories(DirectoryInfo directory)
        {
            foreach (var subDirectory in directory.GetDirectories())
            {
                RemoveEmptySubDirectories(subDirectory);

                if (subDirectory.GetFileSystemInfos().Length == 0)
                {
                    subDirectory.Delete();
                }
            }
        }

        /// <summary>
        /// A property is set only when its script is found; otherwise it keeps any value it already
        /// had.
        /// </summary>
        private static void SetInstallDirForDefaultScripts(DirectoryInfo clientCustomizationsDir, Session session)
        {
            var allFiles = clientCustomizationsDir.GetFiles("*.ps1", SearchOption.AllDirectories);

            // FirstOrDefault picks the first match in enumeration order, so with duplicates in
            // several subfolders the property points at whichever directory comes first.
            var restrictDisturbingSubmittedJobsScript = allFiles.FirstOrDefault(f => f.Name == "Sample.RestrictDisturbingSubmittedJobs.ps1");
            if (restrictDisturbingSubmittedJobsScript != null)
            {
                session["CURRENT_RESTRICTDISTURBINGSUBMITTEDJOBS_INSTALLDIR"] = restrictDisturbingSubmittedJobsScript.DirectoryName;
            }

            var validatePropertiesScript = allFiles.FirstOrDefault(f => f.Name == "Sample.ValidateProperties.ps1");
            if (validatePropertiesScript != null)
            {
                session["CURRENT_VALIDATEPROPERTIES_INSTALLDIR"] = validatePropertiesScript.DirectoryName;
            }

            var submitJobsOnLifecycleTransitionScript = allFiles.FirstOrDefault(f => f.Name == "SubmitJobsOnLifecycleTransition.ps1");
            if (submitJobsOnLifecycleTransitionScript != null)
            {
                session["CURRENT_SUBMITJOBSONLIFECYCLETRANSITION_INSTALLDIR"] = submitJobsOnLifecycleTransitionScript.DirectoryName;
            }

            var submitJobsOnVaultMenuItemClickScript = allFiles.FirstOrDefault(f => f.Name == "SubmitJobsOnVaultMenuItemClick.ps1");
            if (submitJobsOnVaultMenuItemClickScript != null)
            {
                session["CURRENT_SUBMITJOBSONVAULTMENUITEMCLICK_INSTALLDIR"] = submitJobsOnVaultMenuItemClickScript.DirectoryName;
            }
        }
    }
}
