namespace VALRITO.Libraries.Common.Assemblies
{
    using System.IO;
    using System.Reflection;

    public static class EmbeddedResources
    {
        /// <summary>
        /// The text of a resource embedded in the assembly.
        /// </summary>
        public static string GetString(string name, Assembly assembly)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
