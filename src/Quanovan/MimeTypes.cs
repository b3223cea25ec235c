/*
 * Maps a file path's extension to a MIME type through a case-insensitive table and returns
 * "Unknown" when there is no extension or it is not listed. Upload checks in ProfileController and
 * responses in FilesController both depend on it.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class MimeType
{
    public static string GetMimeType(string filePath)
    {
        // Only the last extension counts: "Files/clip.mp4" gives ".mp4" and "a.tar.gz" gives
        // ".gz". A bare ".png" also yields ".png".
        string extension = Path.GetExtension(filePath);
        if (!string.IsNullOrEmpty(extension))
        {
            // Table keys have no leading dot, so ".MP4" is reduced to "MP4", which the ignore-case
            // lookup finds as video/mp4.
            if (extension.StartsWith("."))
            {
                extension = extension.Substring(1);
            }
            if (MimeTypesMap.TryGetValue(extension, out string mimeType))
            {
                return mimeType;
            }
        }
        // "Unknown" is not a real MIME type, so checks such as StartsWith("image/") fail for it.
        return "Unknown";
    }

    // Dictionary of MIME types based on extensions
    private static readonly Dictionary<string, string> MimeTypesMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // Image extensions
        { "jpg", "image/jpeg" },
        { "jpeg", "image/jpeg" },
        { "png", "image/png" },
        { "gif", "image/gif" },
        { "bmp", "image/bmp" },
        { "tiff", "image/tiff" },
        { "ico", "image/x-icon" },
        { "webp", "image/webp" },

        // Video extensions
        { "mp4", "video/mp4" },
        { "webm", "video/webm" },
        { "avi", "video/x-msvideo" },
        { "mov", "video/quicktime" },
        { "mkv", "video/x-matroska" },

        // PDF
        { "pdf", "application/pdf" },

        // Audio extensions
        { "mp3", "audio/mpeg" },
        { "wav", "audio/wav" },
        { "ogg", "audio/ogg" },
        { "aac", "audio/aac" },
        { "flac", "audio/flac" },

    };
}
