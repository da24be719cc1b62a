/*
 * Maps detail keys such as "title" or "size" to text values, with date-times held as local text.
 */
using System.Collections.Generic;

namespace DeviceHub.Content
{
    public class ContentProperties : Dictionary<string, string>
    {
    }
}
