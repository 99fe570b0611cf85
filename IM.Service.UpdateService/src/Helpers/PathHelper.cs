namespace IM.Service.UpdateService.Helpers
{
    using VALRITO.Models.Update;
    using VALRITO.Models.Update.Types;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Path helper
    /// </summary>
    public static class PathHelper
    {
        #region Public Static Methods

        /// <summary>
        /// Builds folder suggestions for a path typed so far: peers and children when the path
        /// exists, otherwise matches below the deepest existing ancestor.
        /// </summary>
        public static List<AutocompleteInformation> GetDirectories(ServerPath serverPath)
        {
            List<AutocompleteInformation> options = new List<AutocompleteInformation>();

            if (Directory.Exists(serverPath.Path))
            {
                //the serverPath.Path is a directory - we want to retrieve any subdirectories
                if (serverPath.Path.Last() == ':')
                {
                    // "C:" on its own refers to the current folder on that drive, so it becomes
                    // "C:\" to list the drive root.
                    serverPath.Path = serverPath.Path + "\\";
                }
                var di = new DirectoryInfo(serverPath.Path);

                // Peers are listed only when there is no trailing backslash, because a trailing
                // backslash means the user is already working inside the folder.
                if (di.Parent != null && serverPath.Path.Last() != '\\')
                {
                    //lookup path + * to find anything on same level as serverPath.Path
                    //VirtualTestPath
                    //goes into upper level, looks for VirtualTestPath* found directory VirtualTestPathExt
                    //VirtualTestPathExt
                    //goes into upper Level, lists VirtualTestPath* + VirtualTestPathExt to show both options down 1 directory level
                    DirectoryInfo[] peerDirInfos = di.Parent.GetDirectories(di.Name + "*");

                    foreach (DirectoryInfo peerDirInfo in peerDirInfos)
                    {
                        // The typed folder itself matches its own wildcard and is skipped here,
                        // because its children are added below.
                        if (peerDirInfo.Name != di.Name)
                            options.Add(new AutocompleteInformation{ Value = Path.Combine(di.Parent.FullName, peerDirInfo.Name) });
                    }
                }

                DirectoryInfo[] childDirInfos = di.GetDirectories();
                string basePath = serverPath.Path.Trim();

                foreach (DirectoryInfo childDirInfo in childDirInfos)
                {
                    options.Add(new AutocompleteInformation{ Value = Path.Combine(basePath, childDirInfo.Name) });
                }
            }
            else
            {
                //the serverPath.Path is not a directory - we want to look 1 level up, and continue looking for directories that match the wildcard filter on serverPath.Path

                List<string> dirList = serverPath.Path.Split(Path.DirectorySeparatorChar).ToList();

                string pathTemplate = serverPath.Path;
                // For "C:\A\B" the list becomes "C:\", "A", "B". Path.Combine needs "C:\" rather
                // than "C:", which would again mean the current folder on the drive.
                string firstPath = dirList.First() + Path.DirectorySeparatorChar;

                // A UNC path such as "\\srv\share\x" splits into "", "", "srv", ...; the two empty
                // items are dropped and the leading "\\" is put back.
                if (firstPath == "\\")
                {
                    dirList = dirList.Skip(2).ToList();
                    firstPath = "\\\\"; //convert unc doubleslash back to double trailing slash for server mapping
                }
                else
                {
                    dirList = dirList.Skip(1).ToList();
                }

                dirList.Insert(0, firstPath);

                string searchTemplate = "";

                // Drops the last segment until the rest names an existing folder; the segment
                // dropped last becomes the wildcard prefix. Example: "C:\Data\Lo" searches
                // "C:\Data" for "Lo*".
                do
                {
                    // Nothing is left to drop, so no ancestor folder exists and there is nothing to suggest.
                    if (dirList.Count == 0)
                    {
                        return options;
                    }

                    searchTemplate = dirList.Last();
                    dirList.RemoveAt(dirList.Count - 1);
                    pathTemplate = Path.Combine(dirList.ToArray());
                } while (!Directory.Exists(pathTemplate));

                var di = new DirectoryInfo(pathTemplate);

                DirectoryInfo[] childDirInfos = di.GetDirectories(string.Format(@"{0}*", searchTemplate));
                pathTemplate = pathTemplate.Trim();

                foreach (DirectoryInfo childDirInfo in childDirInfos)
                {
                    options.Add(new AutocompleteInformation { Value = Path.Combine(pathTemplate, childDirInfo.Name) });
                }
            }

            return options;
        }

        #endregion
    }
}
