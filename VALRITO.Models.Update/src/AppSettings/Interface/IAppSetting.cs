/*
 * Exposes the SettingsAction that a config entry asks to have applied.
 */
namespace VALRITO.Models.Update.AppSettings.Interface
{
    public interface IAppSetting
    {
        SettingsAction Action { get; set; }
    }
}
