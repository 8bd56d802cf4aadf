/*
 * Per-part state saved as JSON between runs: upload and task identifiers, a pending-submission
 * flag and the accepted output's hash.
 */
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed class CloudEditPart
{
    public string UploadId { get; set; } = "";
    public string TaskId { get; set; } = "";
    public bool SubmissionPending { get; set; }
    public int ComposeRevision { get; set; }
    public string OutputHash { get; set; } = "";
    public string RejectedReason { get; set; } = "";
}
