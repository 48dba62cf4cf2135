// Stand-in for the host's Xcode JSON API: JsonDocument and its elements (asset catalog Contents.json),
// written with System.Text.Json.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEditor.iOS.Xcode
{
    public class JsonDocument
    {
        public JsonElementDict root = new JsonElementDict();
        // A run of spaces or of tabs: one level of indentation.
        public string indentString = "  ";

        public string WriteToString()
        {
            var options = new JsonWriterOptions
            {
                Indented = true,
                IndentCharacter = indentString[0],
                IndentSize = indentString.Length,
                NewLine = "\n",
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
                root.Write(writer);
            return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
        }
    }

    public abstract class JsonElement
    {
        internal abstract void Write(Utf8JsonWriter writer);
    }

    public class JsonElementString : JsonElement
    {
        public string value;
        public JsonElementString(string v) { value = v; }
        internal override void Write(Utf8JsonWriter writer) { writer.WriteStringValue(value); }
    }

    public class JsonElementInteger : JsonElement
    {
        public int value;
        public JsonElementInteger(int v) { value = v; }
        internal override void Write(Utf8JsonWriter writer) { writer.WriteNumberValue(value); }
    }

    public class JsonElementBoolean : JsonElement
    {
        public bool value;
        public JsonElementBoolean(bool v) { value = v; }
        internal override void Write(Utf8JsonWriter writer) { writer.WriteBooleanValue(value); }
    }

    public class JsonElementDict : JsonElement
    {
        public IDictionary<string, JsonElement> values = new OrderedDictionary<string, JsonElement>();

        public void SetString(string key, string val) { values[key] = new JsonElementString(val); }
        public void SetInteger(string key, int val) { values[key] = new JsonElementInteger(val); }
        public void SetBoolean(string key, bool val) { values[key] = new JsonElementBoolean(val); }

        public JsonElementArray CreateArray(string key)
        {
            var array = new JsonElementArray();
            values[key] = array;
            return array;
        }

        public JsonElementDict CreateDict(string key)
        {
            var dict = new JsonElementDict();
            values[key] = dict;
            return dict;
        }

        internal override void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            foreach (var kv in values)
            {
                writer.WritePropertyName(kv.Key);
                kv.Value.Write(writer);
            }
            writer.WriteEndObject();
        }
    }

    public class JsonElementArray : JsonElement
    {
        public List<JsonElement> values = new List<JsonElement>();

        public JsonElementDict AddDict()
        {
            var dict = new JsonElementDict();
            values.Add(dict);
            return dict;
        }

        internal override void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartArray();
            foreach (var v in values)
                v.Write(writer);
            writer.WriteEndArray();
        }
    }
}
