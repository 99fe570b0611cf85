using VALRITO.Models.Update.IM.Config;

namespace IMUpdate.UpdateClient.Models.ViewModels
{
    public class UpdateLogAgentSourceViewModel
    {
        public string CustomerName { get; set; }
        public string Environment { get; set; }
        public LogAgentSource LogAgentSource { get; set; }
        /// <summary>
        /// True when the source carries a BizTalkLogAgent, whose fields the form then shows.
        /// </summary>
        public bool IsBizTalkActivated { get; set; }
        public ApiMessage ApiMessage { get; set; }
        public ApiState ApiState { get; set; }
    }
}
