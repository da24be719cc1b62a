/*
 * Wraps a System.Text.Json node so that JSON can be built from strings, longs, arrays and objects
 * and then written as text.
 */
using System.Text.Json.Nodes;

namespace DeviceHub.Common
{
    // A JSON value; ToString() is its JSON text.
    public class JsonValue
    {
        /// <summary>
        /// Internal so that JsonArray and JsonObject can attach this node to their own nodes.
        /// </summary>
        internal readonly JsonNode node;

        protected JsonValue(JsonNode node)
        {
            this.node = node;
        }

        public JsonValue(string value) : this(System.Text.Json.Nodes.JsonValue.Create(value))
        {
        }

        public JsonValue(long value) : this(System.Text.Json.Nodes.JsonValue.Create(value))
        {
        }

        public override string ToString()
        {
            return this.node.ToJsonString();
        }
    }
}
