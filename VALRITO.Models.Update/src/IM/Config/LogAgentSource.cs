/*
 * Describes a named log agent source. It links a value id to its BizTalk log agent and database,
 * and has a deletion flag and a nullable id.
 */
namespace VALRITO.Models.Update.IM.Config
{
    using System;
    using VALRITO.Models.Update;
    using VALRITO.Models.Update.Types;

    [Serializable]
    public class LogAgentSource
    {
        public Nullable<int> LogAgentSourceId { get; set; }

        public long LogAgentValueId { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }

        public BizTalkLogAgent BizTalkLogAgent { get; set; }
        public Boolean IsDeleted { get; set; }
        public Database Database { get; set; }
    }
}
