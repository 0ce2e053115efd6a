// Small replacement for SimpleJSON (not the original): the parsing is handed on to System.Text.Json.
// A missing key or index gives a node that equals null.
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON) => new JSONNode(JsonDocument.Parse(aJSON).RootElement);
    }

    public class JSONNode
    {
        readonly JsonElement? element;
        internal JSONNode(JsonElement? element) => this.element = element;

        JsonValueKind Kind => element?.ValueKind ?? JsonValueKind.Undefined;

        /// <summary>
        /// The indexers here are read-only, unlike SimpleJSON, whose nodes can also be assigned and
        /// added to.
        /// </summary>
        public JSONNode this[string aKey] => new JSONNode(Kind == JsonValueKind.Object && element.Value.TryGetProperty(aKey, out var v) ? v : null);
        public JSONNode this[int aIndex] => new JSONNode(aIndex >= 0 && aIndex < Count && Kind == JsonValueKind.Array ? element.Value[aIndex] : null);

        public int Count => Kind switch
        {
            JsonValueKind.Array => element.Value.GetArrayLength(),
            JsonValueKind.Object => element.Value.EnumerateObject().Count(),
            _ => 0
        };

        public string Value => Kind switch
        {
            JsonValueKind.String => element.Value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.Value.GetRawText(),
            _ => ""
        };

        bool IsNull => Kind == JsonValueKind.Undefined || Kind == JsonValueKind.Null;

        public override string ToString() => element?.GetRawText() ?? "";

        public static implicit operator string(JSONNode d) => d == null ? null : d.Value;
        public static implicit operator int(JSONNode d) => double.TryParse(d.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (int)v : 0;

        public override bool Equals(object obj) => obj switch
        {
            null => IsNull,
            string s => Kind == JsonValueKind.String && element.Value.GetString() == s,
            int or double => Kind == JsonValueKind.Number && element.Value.GetDouble() == System.Convert.ToDouble(obj),
            _ => ReferenceEquals(this, obj)
        };

        public override int GetHashCode() => ToString().GetHashCode();

        public static bool operator ==(JSONNode a, object b) => ReferenceEquals(a, b) || (a is null ? b is JSONNode n && n.IsNull : a.Equals(b));
        public static bool operator !=(JSONNode a, object b) => !(a == b);
    }
}
