/*
 * Names the three kinds of artifact: service, database and web application.
 */
namespace VALRITO.Models.Generic.Artifacts
{
    using System;

    [Serializable]
    public enum ArtifactType
    {
        Service,
        Database,
        WebApplication
    }
}
