/*
 * Describes an IIS application pool on a server: 32-bit mode, managed runtime version, pipeline
 * mode and an account.
 */
namespace VALRITO.Models.Update.IISAdministration
{
    using System;

    [Serializable]
    public class ApplicationPool
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public bool Enable32BitAppOnWin64 { get; set; }
        public string ManagedRuntimeVersion { get; set; }
        public ManagedPipelineMode ManagedPipelineMode { get; set; }
        public Account Account { get; set; }
    }
}
