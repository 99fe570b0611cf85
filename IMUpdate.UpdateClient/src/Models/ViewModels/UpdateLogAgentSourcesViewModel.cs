/*
 * Carries a customer, its environment and the list of log agent sources to update together.
 */
using System.Collections.Generic;
using VALRITO.Models.Update.IM.Config;

namespace IMUpdate.UpdateClient.Models.ViewModels
{
    public class UpdateLogAgentSourcesViewModel
    {
        public string CustomerName { get; set; }
        public string Environment { get; set; }
        public List<LogAgentSource> LogAgentSources { get; set; }
    }
}
