/*
 * Adds a Windows service controller status to the base artifact information.
 */
namespace VALRITO.Models.Update.Artifacts
{
    using System.ServiceProcess;
    using Generic.Artifacts;
    using System;

    [Serializable]
    public class ExtendedArtifactInformation : ArtifactInformation
    {
        public ServiceControllerStatus ServiceStatus { get; set; }
    }
}
