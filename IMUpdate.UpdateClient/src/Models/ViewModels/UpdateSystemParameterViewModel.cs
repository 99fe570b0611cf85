/*
 * Carries one system parameter of a customer's environment, with the API's message and state for
 * its update.
 */
using VALRITO.Models.Update.IM.Config;

namespace IMUpdate.UpdateClient.Models.ViewModels
{
    public class UpdateSystemParameterViewModel
    {
        public string CustomerName { get; set; }
        public string Environment { get; set; }
        public SystemParameter SystemParameter { get; set; }
        public ApiMessage ApiMessage { get; set; }
        public ApiState ApiState { get; set; }
    }
}
