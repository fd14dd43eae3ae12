// Stand-in for the Windows Runtime API Windows.Data.Json, which .NET on Linux does not have:
// only the members that VoiceToTextLib calls, handing on to System.Text.Json.Nodes.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Nodes = System.Text.Json.Nodes;

namespace Windows.Data.Json
{
    public interface IJsonValue
    {
        JsonObject GetObject();
    }

    public sealed class JsonValue : IJsonValue
    {
        internal Nodes.JsonNode Node { get; }

        internal JsonValue(Nodes.JsonNode node)
        {
            Node = node;
        }

        public static JsonValue CreateNumberValue(double value)
        {
            return new JsonValue(Nodes.JsonValue.Create(value));
        }

        public static JsonValue CreateStringValue(string value)
        {
            return new JsonValue(Nodes.JsonValue.Create(value));
        }

        public JsonObject GetObject()
        {
            return new JsonObject(Node.AsObject());
        }
    }

    public sealed class JsonObject : IJsonValue
    {
        static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        readonly Nodes.JsonObject node;

        public JsonObject() : this(new Nodes.JsonObject())
        {
        }

        internal JsonObject(Nodes.JsonObject node)
        {
            this.node = node;
        }

        public static bool TryParse(string input, out JsonObject result)
        {
            result = null;
            try
            {
                if (Nodes.JsonNode.Parse(input) is Nodes.JsonObject parsed)
                {
                    result = new JsonObject(parsed);
                }
            }
            catch (JsonException)
            {
            }
            return result != null;
        }

        public void Add(string name, IJsonValue value)
        {
            node.Add(name, value is JsonObject jsonObject ? jsonObject.node : ((JsonValue)value).Node);
        }

        public JsonObject GetObject()
        {
            return this;
        }

        Nodes.JsonNode GetNamed(string name)
        {
            // In this stub a missing name throws KeyNotFoundException. The Windows class also
            // throws for a missing name, but as a COM error, so a catch written for one type does
            // not match the other.
            return node.TryGetPropertyValue(name, out Nodes.JsonNode value) ? value : throw new KeyNotFoundException(name);
        }

        public string GetNamedString(string name)
        {
            return GetNamed(name).GetValue<string>();
        }

        public string GetNamedString(string name, string defaultValue)
        {
            return node.ContainsKey(name) ? GetNamedString(name) : defaultValue;
        }

        public double GetNamedNumber(string name)
        {
            return GetNamed(name).GetValue<double>();
        }

        public double GetNamedNumber(string name, double defaultValue)
        {
            return node.ContainsKey(name) ? GetNamedNumber(name) : defaultValue;
        }

        public bool GetNamedBoolean(string name, bool defaultValue)
        {
            return node.ContainsKey(name) ? GetNamed(name).GetValue<bool>() : defaultValue;
        }

        public JsonArray GetNamedArray(string name, JsonArray defaultValue)
        {
            return node.ContainsKey(name) ? new JsonArray(GetNamed(name).AsArray()) : defaultValue;
        }

        public override string ToString()
        {
            return node.ToJsonString(WriteOptions);
        }
    }

    /// <summary>
    /// Only enumeration is offered here. The Windows JsonArray is also an IList of IJsonValue, with
    /// indexing and Add.
    /// </summary>
    public sealed class JsonArray : IEnumerable<IJsonValue>
    {
        readonly Nodes.JsonArray items;

        public JsonArray() : this(new Nodes.JsonArray())
        {
        }

        internal JsonArray(Nodes.JsonArray items)
        {
            this.items = items;
        }

        public IEnumerator<IJsonValue> GetEnumerator()
        {
            return items.Select(item => (IJsonValue)new JsonValue(item)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
