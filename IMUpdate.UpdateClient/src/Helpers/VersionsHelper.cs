using Ionic.Zip;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IMUpdate.UpdateClient.Helpers
{
    /// <summary>
    /// Reads the versions of the uploaded packages.
    /// </summary>
    public static class VersionsHelper
    {
        /// <summary>
        /// The highest version among the names of the folder's subfolders; null when none is named
        /// as a version.
        /// </summary>
        public static Version GetHighest(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }

            Version highest = null;
            foreach (string subfolder in Directory.GetDirectories(folder))
            {
                Version version;
                if (Version.TryParse(Path.GetFileName(subfolder), out version) && (highest == null || version > highest))
                {
                    highest = version;
                }
            }

            return highest;
        }

        /// <summary>
        /// The version written in the DacMetadata.xml of a data-tier application package.
        /// </summary>
        public static Version GetVersionFromDacPac(string path)
        {
            using (ZipFile dacPac = ZipFile.Read(path))
            {
                ZipEntry entry = dacPac["DacMetadata.xml"];
                using (Stream stream = entry.OpenReader())
                {
                    XDocument metadata = XDocument.Load(stream);
                    XElement version = metadata.Root.Elements().First(element => element.Name.LocalName == "Version");
                    return Version.Parse(version.Value.Trim());
                }
            }
        }

        /// <summary>
        /// The version written in the version.txt of a zip package.
        /// </summary>
        public static Version GetVersionFromZip(string path)
        {
            using (ZipFile zip = ZipFile.Read(path))
            {
                ZipEntry entry = zip["version.txt"];
                using (StreamReader reader = new StreamReader(entry.OpenReader()))
                {
                    return Version.Parse(reader.ReadToEnd().Trim());
                }
            }
        }
    }
}
