/*
 * Describes a Windows service to deploy on a server: its path and folder, the executable with its
 * arguments, the service account, its database and its config settings.
 */
namespace VALRITO.Models.Update.Types
{
    using Abstract;
    using AppSettings;
    using System;

    [Serializable]
    public class WindowsService : BaseType
    {
        public string Server { get; set; }
        public string Path { get; set; }
        public string ServiceName { get; set; }
        public Account ServiceAccount { get; set; }
        public Database Database { get; set; }
        public string Folder { get; set; }
        public string Executable { get; set; }
        public string ExecutableArguments { get; set; }
        public AppConfig AppConfig { get; set; }
    }
}
