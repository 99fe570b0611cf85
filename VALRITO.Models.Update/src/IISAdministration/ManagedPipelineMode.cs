/*
 * Lists the IIS managed pipeline modes with explicit values: Integrated is 0 and Classic is 1.
 */
namespace VALRITO.Models.Update.IISAdministration
{
    using System;

    [Serializable]
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }
}
