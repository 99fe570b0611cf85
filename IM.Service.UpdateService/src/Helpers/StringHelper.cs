/*
 * Builds the administrative-share UNC path on a given machine from a local drive path.
 */
namespace IM.Service.UpdateService.Helpers
{
    using System.IO;
    using System.Linq;

    /// <summary>
    ///     String Helper
    /// </summary>
    public static class StringHelper 
    {
        #region Public Static Methods

        /// <example>\\MACHINE-NAME\D$\Folder</example>
        public static string ConvertToNetworkPath(string machineName, string filePath)
        {
            string[] paths = filePath.Split(Path.DirectorySeparatorChar);
            // For machine M and "D:\Folder\Sub", the first part gives "\\M\D:$" and the colon is
            // removed, giving "\\M\D$". The loop then appends "\Folder" and "\Sub".
            string serverPath = string.Format(@"\\{0}\{1}$", machineName, paths.First()).Replace(":", string.Empty);

            for (int i = 1; i < paths.Count(); i++) 
            {
                serverPath = string.Format(@"{0}\{1}", serverPath, paths.ElementAt(i));
            }

            return serverPath;
        }

        #endregion

    }
}
