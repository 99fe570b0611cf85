namespace VALRITO.Models.Update.AppSettings
{
    using System;

    [Serializable]
    public class Identity : AppSetting
    {
        public Identity()
        {
            // Targets the identity element of system.web.
            XmlPath = "//configuration/system.web/identity";
        }

        /// <summary>
        /// Whether the written identity section is encrypted.
        /// </summary>
        public bool Encrypt { get; set; }

        /// <summary>
        /// Windows Authentication (the default) combines both BASIC and integrated authentication.
        /// <see href="http://learn.iis.net/page.aspx/160/integrated-windows-authentication-with-kernel-mode-authentication/"/> 
        /// </summary>
        public bool WindowsAuthentication { get; set; }

        /// <summary>
        /// Allows you to configure how the user is identified when a resource or namespace is requested. In other words if something is anonymous allow it.
        /// </summary>
        public bool AnonymousAuthentication { get; set; }

        /// <summary>
        /// Impersonates the identity of the application using the credentials (userName and password) supplied, on impersonation just uses the process identity (Process Model)
        /// <see href="http://msdn.microsoft.com/en-us/library/t3h5db08.aspx"/>
        /// <para><see href="http://weblogs.asp.net/scottgu/archive/2005/09/20/424739.aspx"/></para>
        /// <para><see href="http://msdn.microsoft.com/en-us/library/ff649308.aspx"/></para>
        /// </summary>
        public bool Impersonate { get; set; }

        /// <summary>
        /// Credentials used when Impersonate is set.
        /// </summary>
        public Account Account { get; set; }

    }
}
