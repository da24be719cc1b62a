/*
 * Lists the three item keys whose values are date-times, which the providers and ContentServer
 * convert between local and UTC text.
 */
using System.Collections.Generic;

namespace DeviceHub.Content
{
    public static class Constants
    {
        public static readonly List<string> METADATA_DATETIME_KEYS = new List<string> { "modified_datetime", "import_datetime", "taken_datetime" };
    }
}
