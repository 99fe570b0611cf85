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
        Remove
    }
}
