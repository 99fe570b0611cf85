namespace VALRITO.Models.Update.AppSettings
{
    using System;

    [Serializable]
    public enum SettingsAction
    {
        /// <summary>
        /// None leaves the setting unchanged.
        /// </summary>
        None,
        CreateOrUpdate,
        Remove,
        /// <summary>
        /// As CreateOrUpdate, but the identity is written straight into the config file instead of through IIS.
        /// </summary>
        CreateOrUpdateRaw
    }
}
