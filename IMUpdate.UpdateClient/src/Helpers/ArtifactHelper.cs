using Newtonsoft.Json;
using System;
using VALRITO.Libraries.Api;
using VALRITO.Models.Generic.Api.Collection_Json;
using VALRITO.Models.Generic.Artifacts;
using VALRITO.Models.Generic.File;

namespace IMUpdate.UpdateClient.Helpers
{
    /// <summary>
    /// Calls on the artifacts of an installation through its update service.
    /// </summary>
    public static class ArtifactHelper
    {
        /// <summary>
        /// The compressed diagnostics of the artifact, fetched by the update service's
        /// DiagnosticsDownloadGet.
        /// </summary>
        public static Transfer GetDiagnosticsDownload(ApiConnectionManager manager, Artifact artifact)
        {
            ApiResponse response = manager.PostAction("DiagnosticsDownloadGet", artifact);

            if (response.Exception != null)
            {
                throw new InvalidOperationException(String.Format("DiagnosticsDownloadGet failed for artifact '{0}'", (string)artifact.Name), response.Exception);
            }

            return JsonConvert.DeserializeObject<ApiCollection>(response.Body).ToObject<Transfer>();
        }
    }
}
