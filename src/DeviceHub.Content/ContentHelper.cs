/*
 * Converts categories to and from names and formats date-times as UTC text.
 */
using System;
using System.Globalization;

namespace DeviceHub.Content
{
    public static class ContentHelper
    {
        public static ContentCategory GetContentCategory(string name)
        {
            // Matching ignores case; an unknown name throws ArgumentException.
            return (ContentCategory)Enum.Parse(typeof(ContentCategory), name, true);
        }

        public static string ContentCategoryToString(ContentCategory category)
        {
            return category.ToString().ToLowerInvariant();
        }

        public static string DateTimeToUTC(DateTime dateTime)
        {
            // Local and unspecified times are shifted to UTC first, while UTC values stay as they
            // are.
            return dateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
