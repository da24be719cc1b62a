/*
 * Wraps a System.Text.Json array node so that callers can build JSON arrays from JsonValue
 * wrappers.
 */
namespace DeviceHub.Common
{
    public class JsonArray : JsonValue
    {
        public JsonArray() : base(new System.Text.Json.Nodes.JsonArray())
        {
        }

        public void Add(JsonValue value)
        {
            ((System.Text.Json.Nodes.JsonArray)this.node).Add(value.node);
        }
    }
}
