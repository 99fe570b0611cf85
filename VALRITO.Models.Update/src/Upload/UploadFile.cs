/*
 * Base for uploaded files; it stores the version, filename and file string that IFile requires.
 */
using System;

namespace VALRITO.Models.Update.Upload
{
    public abstract class UploadFile : IFile
    {
        public Version Version { get; set; }
        public string Filename { get; set; }
        public string File { get; set; }
    }
}
