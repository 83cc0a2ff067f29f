// Stand-in for the SimpleJSON package: parsing and reading string values, on top of Newtonsoft.Json.
// Not the package's code.
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            using var reader = new JsonTextReader(new StringReader(aJSON)) { DateParseHandling = DateParseHandling.None };
            return new JSONNode(JToken.Load(reader));
        }
    }

    /// <summary>A missing key reads as an empty string.</summary>
    public class JSONNode
    {
        readonly JToken token;

        internal JSONNode(JToken token) { this.token = token; }

        public JSONNode this[string aKey] => new JSONNode((token as JObject)?[aKey]);

        public static implicit operator string(JSONNode d) =>
            d?.token is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "" : d?.token?.ToString(Formatting.None) ?? "";

        public override string ToString() => this;
    }
}
