/*
 * Four states an API call can be in: None, Loading, OK, Error.
 */
namespace IMUpdate.UpdateClient.Models.ViewModels
{
    public enum ApiState
    {
        None,
        Loading,
        OK,
        Error
    }
}
