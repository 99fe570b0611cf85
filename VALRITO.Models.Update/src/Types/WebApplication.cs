namespace VALRITO.Models.Update.Types
{
    using Abstract;
    using Update.AppSettings;
    using Update.IISAdministration;
    using System;

    [Serializable]
    public class WebApplication : BaseType
    {
        public string Server { get; set; }
        public string Path { get; set; }
        public string Folder { get; set; }
        /// <summary>
        /// Combined with VirtualPath to place the application under a site.
        /// </summary>
        public WebSite WebSite { get; set; }
        public string VirtualPath { get; set; }

        /// <summary>
        /// This is the user the app pool will be running as (iis_wpg)
        /// </summary>
        public Account ImpersonationAccount { get; set; }
        public Database Database { get; set; }
        /// <summary>
        /// Settings to write into the application's config file.
        /// </summary>
        public AppConfig WebConfig { get; set; }
        /// <summary>
        /// The pool the application runs in, configured separately from ImpersonationAccount.
        /// </summary>
        public ApplicationPool ApplicationPool { get; set; }
    }
}
