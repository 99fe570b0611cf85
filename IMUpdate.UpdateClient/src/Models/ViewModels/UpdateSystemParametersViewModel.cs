/*
 * Carries a customer, its environment and the list of system parameters to update together.
 */
using System.Collections.Generic;
using VALRITO.Models.Update.IM.Config;

namespace IMUpdate.UpdateClient.Models.ViewModels
{
    public class UpdateSystemParametersViewModel
    {
        public string CustomerName { get; set; }
        public string Environment { get; set; }
        public List<SystemParameter> SystemParameters { get; set; }
    }
}
