/*
 * Parses a cloud answer, keeping its integer result field and the original text, which ToString
 * returns.
 */
using System.Text.Json;

namespace DeviceHub.Common
{
    // A cloud API answer such as {"result":0}.
    public class JsonResult
    {
        private string text = string.Empty;

        public int Result { get; private set; }

        public static JsonResult Parse(string text)
        {
            using (JsonDocument doc = JsonDocument.Parse(text))
            {
                // A missing result key throws KeyNotFoundException, and a value that is not an
                // integer also throws.
                return new JsonResult { text = text, Result = doc.RootElement.GetProperty("result").GetInt32() };
            }
        }

        public override string ToString()
        {
            return this.text;
        }
    }
}
