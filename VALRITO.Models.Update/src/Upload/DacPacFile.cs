/*
 * An uploaded DACPAC file; it adds nothing to the UploadFile base.
 */
namespace VALRITO.Models.Update.Upload
{
    public class DacPacFile : UploadFile
    {
    }
}
