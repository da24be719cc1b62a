/*
 * Maps file extensions to MIME types through a fixed table held by one shared instance.
 * ContentLibrary uses it both to decide which files it tracks and to report each item's type. A
 * file whose extension is missing from the table therefore never enters the library.
 */
using System;
using System.Collections.Generic;

namespace DeviceHub.Common
{
    public class ContentTypeHelper
    {
        private static readonly ContentTypeHelper instance = new ContentTypeHelper();

        /// <summary>
        /// Keys include the leading dot that Path.GetExtension returns and match regardless of
        /// case, so ".JPG" finds "image/jpeg"; the prefix of each value decides the item's category
        /// in ContentLibrary.
        /// </summary>
        private readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".mp3", "audio/mpeg" },
            { ".m4a", "audio/mp4" },
            { ".wav", "audio/wav" },
            { ".flac", "audio/flac" },
            { ".ogg", "audio/ogg" },
            { ".wma", "audio/x-ms-wma" },
            { ".mp4", "video/mp4" },
            { ".m4v", "video/x-m4v" },
            { ".mov", "video/quicktime" },
            { ".avi", "video/x-msvideo" },
            { ".mkv", "video/x-matroska" },
            { ".wmv", "video/x-ms-wmv" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".gif", "image/gif" },
            { ".bmp", "image/bmp" },
            { ".txt", "text/plain" },
            { ".pdf", "application/pdf" },
            { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xls", "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".ppt", "application/vnd.ms-powerpoint" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" }
        };

        public static ContentTypeHelper Instance()
        {
            return instance;
        }

        // The MIME type of a file extension such as ".mp3"; null when it is not known.
        public string GetType(string extension)
        {
            string type;
            // A file without an extension gives an empty string, which is no key, so the answer is
            // null.
            return this.types.TryGetValue(extension, out type) ? type : null;
        }
    }
}
