/*
 * Three upload outcomes: NotStarted, Success and Failed.
 */
using System.Web;

namespace IMUpdate.UpdateClient.Models
{
    public enum UploadStatus
    {
        NotStarted,
        Success,
        Failed
    }
}
