namespace VALRITO.Models.Generic.Artifacts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// What an artifact tells about itself.
    /// </summary>
    [Serializable]
    public class Information
    {
        public ArtifactType Type { get; set; }
        public string Version { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }
}
