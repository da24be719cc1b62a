/*
 * Exception with a fixed message for a library lacking a shared folder.
 */
using System;

namespace DeviceHub.Content
{
    public class SharedFolderEmptyException : Exception
    {
        public SharedFolderEmptyException() : base("The library has no shared folder")
        {
        }
    }
}
