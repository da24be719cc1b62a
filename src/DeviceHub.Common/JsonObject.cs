/*
 * Wraps a System.Text.Json object node whose keys can only be set, each to the node inside a
 * JsonValue.
 */
namespace DeviceHub.Common
{
    public class JsonObject : JsonValue
    {
        public JsonObject() : base(new System.Text.Json.Nodes.JsonObject())
        {
        }

        public JsonValue this[string key]
        {
            set { ((System.Text.Json.Nodes.JsonObject)this.node)[key] = value.node; }
        }
    }
}
