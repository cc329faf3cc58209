using System;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace Intelledox.Common
{
    /// <summary>
    /// Checks on text that users enter.
    /// </summary>
    public static class Functions
    {
        public static bool IsValidEmailAddress(string value)
        {
            try
            {
                return new MailAddress(value).Address == value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool HasImageExtension(string fileName)
        {
            return ConstantValues.IMAGE_EXTENSIONS.Contains(SafeGetExtension(fileName));
        }

        /// <summary>
        /// The file name's extension in lower case with its dot, or empty.
        /// </summary>
        public static string SafeGetExtension(string fileName)
        {
            try
            {
                return (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }

    public static class ConstantValues
    {
        /// <summary>
        /// The extensions of the image files a profile accepts.
        /// </summary>
        public static readonly string[] IMAGE_EXTENSIONS = { ".bmp", ".gif", ".jpeg", ".jpg", ".png" };
    }
}
