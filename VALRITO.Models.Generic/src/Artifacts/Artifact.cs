namespace VALRITO.Models.Generic.Artifacts
{
    using System;

    /// <summary>
    /// A part of the product and the address where it answers.
    /// </summary>
    [Serializable]
    public class Artifact
    {
        public ArtifactName Name { get; set; }
        /// <summary>
        /// The address of a service, as "URI=...;X-ApiKey=..." or a plain URI, or a connection string.
        /// </summary>
        public string Uri { get; set; }
    }
}
