/*
 * Pairs an artifact with its reported information and an alive flag.
 */
namespace VALRITO.Models.Generic.Artifacts
{
    using System;

    [Serializable]
    public class ArtifactInformation
    {
        public Artifact Artifact { get; set; }
        public Information Information { get; set; }
        public bool IsAlive { get; set; }
    }
}
