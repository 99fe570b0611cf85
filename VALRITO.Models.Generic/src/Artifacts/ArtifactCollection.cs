namespace VALRITO.Models.Generic.Artifacts
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The artifacts of an installation, read from the value of the ProductArtifactsPath system
    /// parameter: the JSON of a list of artifacts, each with its Name and Uri.
    /// </summary>
    [Serializable]
    public class ArtifactCollection
    {
        #region Properties

        public List<Artifact> Artifacts { get; set; }

        #endregion

        #region Constructors

        public ArtifactCollection()
        {
            Artifacts = new List<Artifact>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds the artifacts of the given JSON list, e.g. [{"Name":"LoggingService","Uri":"http://host:8000/"}].
        /// </summary>
        public void ImportArtifacts(string artifacts)
        {
            List<Artifact> imported = JsonConvert.DeserializeObject<List<Artifact>>(artifacts);

            if (imported != null)
            {
                Artifacts.AddRange(imported);
            }
        }

        /// <summary>
        /// The artifact of the given name, ignoring case; null when there is none.
        /// </summary>
        public Artifact GetArtifact(string name)
        {
            return Artifacts.FirstOrDefault(artifact => String.Equals(artifact.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
