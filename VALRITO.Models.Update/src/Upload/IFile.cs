/*
 * Defines the version, file string and filename that every uploaded file carries.
 */
using System;

namespace VALRITO.Models.Update.Upload
{
    public interface IFile
    {
        Version Version { get; set; }
        string File { get; set; }
        string Filename { get; set; }
    }
}
