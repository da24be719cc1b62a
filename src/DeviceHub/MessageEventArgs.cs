/*
 * Carries one request's action, the trimmed URL path, and its query parameters.
 */
using System;
using System.Collections.Specialized;

namespace DeviceHub
{
    public class MessageEventArgs : EventArgs
    {
        public string Action { get; set; }

        public NameValueCollection Parameters { get; set; }
    }
}
