/*
 * Holds the settings of a BizTalk log agent: where its management and DTA databases live, the
 * polling intervals for syncing endpoints and copying tracked data, and limits on event and data
 * row counts.
 */
using System;
namespace VALRITO.Models.Update.IM.Config
{
    public class BizTalkLogAgent
    {
        /// <summary>
        /// Nullable, so an agent that has no id yet can be represented.
        /// </summary>
        public Nullable<int> BizTalkLogAgentId { get; set; }
        public Boolean IsActive { get; set; }
        public Boolean IsDeleted { get; set; }

        public String MgmtDatabaseName { get; set; }
        public String MgmtServerName { get; set; }

        public String DTADatabaseName { get; set; }
        public String DTAServerName { get; set; }

        public Int32 SyncEndPointsPollingInterval { get; set; }
        public Boolean SyncEndPointsTracking { get; set; }

        public Int32 CopyTrackedEventsAndDataPollingInterval { get; set; }
        public Int32 MaxNumberOfEvents { get; set; }
        public Int32 MaxNumberOfDataRows { get; set; }

    }
}
