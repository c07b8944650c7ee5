// Stand-in for SimpleJSON: the plug-in's calls, handed on to Newtonsoft.Json.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        // Null where the text is not JSON.
        public static JSONNode Parse(string text)
        {
            try
            {
                return new JSONNode(JToken.Parse(text));
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }
    }

    public class JSONNode
    {
        private readonly JToken token;

        internal JSONNode(JToken token)
        {
            this.token = token;
        }

        // Null where the node is no object or has no such key.
        public JSONNode this[string key]
        {
            get
            {
                JToken child = IsObject ? token[key] : null;
                return child == null ? null : new JSONNode(child);
            }
        }

        public bool IsObject => token is JObject;

        public IEnumerable<string> Keys =>
            IsObject ? ((JObject)token).Properties().Select(p => p.Name) : Enumerable.Empty<string>();

        // A plain value as text; an object, an array or null gives "".
        public string Value =>
            token is JValue value ? System.Convert.ToString(value.Value, CultureInfo.InvariantCulture) : "";
    }
}
