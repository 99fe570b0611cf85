/*
 * Lists the lifecycle states of an IIS object, numbered 0 to 4, with Unknown last.
 */
namespace VALRITO.Models.Update.IISAdministration
{
    using System;

    [Serializable]
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }
}
