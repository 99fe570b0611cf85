/*
 * Moves site files in and out of zip archives and toggles an app_offline.htm marker, the file
 * ASP.NET watches to take an application offline. UnpackZip checks every entry with IsInsideFolder
 * before anything is written, then extracts over the install folder. PackZip archives a folder's
 * contents. RemoveOldFiles walks the install tree through DirSearch and deletes compiled files,
 * but keeps diagnostic logs, the offline marker and plugin files that are not on its list.
 * SetOffline writes the marker from an embedded template via GetOfflineFile, and SetOnline removes
 * it; both work on the install folder root.
 */
namespace IM.Service.UpdateService.Helpers
{
    using VALRITO.Libraries.Common.Assemblies;
    using Ionic.Zip;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Failsafe File helper
    /// </summary>
    public static class FileHelper
    {
        #region Private Static Methods

        private static string GetOfflineFile() 
        {
            // Reads the page text from a resource embedded in the assembly that defines
            // ServiceApi, not from disk.
            return EmbeddedResources.GetString("IM.Service.UpdateService.Templates.app_offline.htm", Assembly.GetAssembly(typeof(ServiceApi)));
        }

        private static bool IsInsideFolder(string basePath, string entryName)
        {
            // The trailing separator stops a sibling such as "C:\site2" from passing as inside
            // "C:\site".
            string baseFullPath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Resolves ".." segments, so for base "C:\site" the entry "..\other\a.dll" becomes
            // "C:\other\a.dll" and fails the prefix test below.
            string entryFullPath = Path.GetFullPath(Path.Combine(baseFullPath, entryName));
            // The comparison ignores case because Windows paths are case-insensitive.
            return entryFullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Public Static Methods

        public static void UnpackZip(string zipPath, string installPath) 
        {
            if (!Directory.Exists(installPath))
            {
                Directory.CreateDirectory(installPath);
            }

            using (ZipFile zipToUnpack = ZipFile.Read(zipPath)) 
            {
                // Every entry is validated before any is extracted, so one escaping entry rejects
                // the whole archive and leaves the folder untouched.
                foreach (var e in zipToUnpack)
                {
                    if (!IsInsideFolder(installPath, e.FileName))
                    {
                        throw new InvalidDataException(String.Format("Zip entry '{0}' points outside the install folder.", e.FileName));
                    }
                }

                foreach (var e in zipToUnpack) 
                {
                    // Only an entry named exactly "version.txt" at the archive root is skipped; a
                    // nested "sub/version.txt" is still extracted.
                    if (e.FileName != "version.txt") 
                    {
                        e.Extract(installPath, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
            }
        }

        public static void PackZip(string inputPath, string zipName, string outputPath) 
        {
            using (ZipFile zipToPack = new ZipFile())
            {
                DirectoryInfo dir = new DirectoryInfo(inputPath);
                // The empty directory name puts the folder's contents at the archive root instead
                // of under a folder entry.
                zipToPack.AddDirectory(dir.FullName, "");

                // A directory separator is appended because the save path is built by plain concatenation;
                // an empty outputPath would throw here because Last() has no element.
                if (outputPath.Last() != Path.DirectorySeparatorChar)
                {
                    outputPath = String.Format("{0}{1}", outputPath, Path.DirectorySeparatorChar);
                }

                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }

                zipToPack.Save(outputPath + zipName);
            }
        }

        public static List<string> RemoveOldFiles(string installPath, bool havePluginFolder) 
        {
            List<string> filesDeleted = new List<string>();

            List<string> pluginFilesUsed = new List<string>(){
                "im.libraries.plugins.core.v2.0.dll",
                "newtonsoft.json.dll",
                "newtonsoft.json.xml",
                "wcfextras.dll"
            };

            List<string> ignoreFiles = new List<string>()
            {
                "im.diagnostic.log.json",
                "im.diagnostic.log.json.1",
                "im.diagnostic.log.json.2",
                "im.diagnostic.log.json.3",
                "im.diagnostic.log.json.4",
                "im.diagnostic.log.json.5",
                "app_offline.htm"
            };

            List<FileInfo> fileInfos = new List<FileInfo>();

            DirSearch(installPath, ref fileInfos, true);

            // A file is deleted only if it passes all three filters. It must not be on the ignore
            // list. In any folder named "plugins" at any depth, it must be on the plugin list. It
            // must be a .dll or global.asax.cs. The names are lower-cased so the lists match
            // regardless of case.
            fileInfos = fileInfos
                .Where(f => !ignoreFiles.Contains(f.Name.ToLower())) //Don't delete important files
                .Where(f => String.Compare(f.Directory.Name, "plugins", true) != 0 || pluginFilesUsed.Contains(f.Name.ToLower()))
                .Where(f => f.Extension.ToLower() == ".dll" || f.Name.ToLower() == "global.asax.cs") //.cs removed because it can prevent .dll from updating (.dll would blacklist lookups in the .cs)
                .ToList();

            foreach (FileInfo fileInfo in fileInfos)
            {
                // The path is recorded before the delete is tried.
                filesDeleted.Add(fileInfo.FullName);
                try
                {
                    File.Delete(fileInfo.FullName);
                }
                catch 
                {
                    // On a failed delete the file gets one retry after 5 seconds; if that also
                    // fails, the exception ends the loop and no list is returned.
                    Thread.Sleep(5000);
                    File.Delete(fileInfo.FullName);
                }
            }

            return filesDeleted;
        }

        private static void DirSearch(string sDir, ref List<FileInfo> files, bool includeChildFolders)
        {
            DirectoryInfo info = new DirectoryInfo(sDir);
            // Appends into the caller's list, so a recursive call adds each folder's files after
            // those of its parent, depth first.
            files.AddRange(info.GetFiles());

            if (includeChildFolders)
            {
                foreach (string d in Directory.GetDirectories(sDir))
                {
                    DirSearch(d, ref files, includeChildFolders);
                }
            }
        }

        internal static void SetOnline(string installPath)
        {
            //Sleep for 5 seconds if locked
            try
            {
                if (File.Exists(Path.Combine(installPath, "app_offline.htm")))
                {
                    // Removing the marker puts the application back online.
                    File.Delete(Path.Combine(installPath, "app_offline.htm"));
                }
            }
            catch
            {
                Thread.Sleep(5000);
                // After one 5-second wait the delete is tried again; File.Delete does not throw if
                // the file is already gone, but any other second failure propagates.
                File.Delete(Path.Combine(installPath, "app_offline.htm"));
            }
        }

        internal static void SetOffline(string installPath)
        {
            try
            {
                // Any failure to write the marker is swallowed, so the caller cannot tell whether
                // the site actually went offline.
                File.WriteAllText(Path.Combine(installPath, "app_offline.htm"), FileHelper.GetOfflineFile());
            }
            catch
            {}
        }
        #endregion
    }
}
