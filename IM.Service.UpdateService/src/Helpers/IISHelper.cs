/*
 * Tests whether the IIS server named by a web application can be reached, passing the
 * application's Server value to IISAdministration.CheckConnection.
 */
namespace IM.Service.UpdateService.Helpers
{
    using VALRITO.Models.Update.Types;
    using IM.Libraries.Utils;
    using System.Xml.XPath;
    using VALRITO.Models.Update;

    /// <summary>
    /// IIS Helper
    /// </summary>
    public static class IISHelper
    {
        #region Public Static Methods

        public static bool TestConnection(WebApplication application)
        {
            IISAdministration admin = new IISAdministration();
            return admin.CheckConnection(application.Server);
        }

        #endregion
    }
}
