/*
 * Where a video comes from: a project reference or a remote user upload.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum VideoRetrievalMethod
    {
        [InspectorName("Project Reference")]
        CLIENT_PROJECT_REFERENCE,
        [InspectorName("Remote Reference")]
        REMOTE_USER_UPLOAD_REFERENCE
    }
}
