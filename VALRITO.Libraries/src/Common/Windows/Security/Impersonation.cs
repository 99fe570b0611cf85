namespace VALRITO.Libraries.Common.Windows.Security
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using VALRITO.Models.Generic.Base.Windows;

    /// <summary>
    /// Runs code as another Windows account: the account is logged on (LogonUser) and impersonated
    /// until the object WithAccountv2 returns is disposed.
    /// </summary>
    public static class Impersonation
    {
        #region Enums

        /// <summary>
        /// Logon types of LogonUser.
        /// </summary>
        public enum LogonTypes
        {
            /// <summary>
            /// The account is logged on as an interactive user; the password is checked at once.
            /// </summary>
            LOGON32_LOGON_INTERACTIVE = 2,

            /// <summary>
            /// The local identity is kept and the account is used for outbound network access.
            /// </summary>
            LOGON32_LOGON_NEW_CREDENTIALS = 9
        }

        #endregion

        #region Native Methods

        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Logs the account on interactively and impersonates it until the returned object is disposed.
        /// </summary>
        public static IDisposable WithAccountv2(DomainUser user, string password)
        {
            return WithAccountv2(user, password, LogonTypes.LOGON32_LOGON_INTERACTIVE);
        }

        /// <summary>
        /// Logs the account on with the logon type and impersonates it until the returned object is
        /// disposed; throws a Win32Exception with the logon's error when the logon fails.
        /// </summary>
        public static IDisposable WithAccountv2(DomainUser user, string password, LogonTypes logonType)
        {
            IntPtr token;
            int error = Logon(user, password, logonType, out token);
            if (error != 0)
            {
                throw new Win32Exception(error);
            }

            using (var identity = new WindowsIdentity(token))
            {
                return identity.Impersonate();
            }
        }

        /// <summary>
        /// The Win32 error of logging the account on (0 when it succeeds).
        /// </summary>
        public static int TestAccount(DomainUser user, string password, LogonTypes logonType)
        {
            IntPtr token;
            return Logon(user, password, logonType, out token);
        }

        #endregion

        #region Private Static Methods

        private static int Logon(DomainUser user, string password, LogonTypes logonType, out IntPtr token)
        {
            // NewCredentials logons need the WinNT50 provider.
            int provider = logonType == LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS ? LOGON32_PROVIDER_WINNT50 : LOGON32_PROVIDER_DEFAULT;

            if (LogonUser(user.GetUser(), user.GetDomain(), password, (int)logonType, provider, out token))
            {
                return 0;
            }
            return Marshal.GetLastWin32Error();
        }

        #endregion
    }
}
