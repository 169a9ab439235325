using System;
using System.Collections.Generic;
using System.IO;

namespace VelneVik.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Matching ignores case, so .MP4 counts. A path with no extension gives empty and matches
        /// nothing. Only the name is checked, not the content.
        /// </summary>
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".wmv", ".avi"
        };

        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"
        };

        public static bool IsVideoFile(string path) => VideoExtensions.Contains(Path.GetExtension(path));
        public static bool IsImageFile(string path) => ImageExtensions.Contains(Path.GetExtension(path));
        public static bool IsMediaFile(string path)
        {
            string ext = Path.GetExtension(path);
            return VideoExtensions.Contains(ext) || ImageExtensions.Contains(ext);
        }
    }
}
