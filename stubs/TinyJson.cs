// Stand-in for TinyJson: hands on to System.Text.Json, public fields included.
using System.Text.Json;

namespace TinyJson {
    public static class JSONWriter {
        internal static readonly JsonSerializerOptions options = new() { IncludeFields = true };

        public static string ToJson(object item) => JsonSerializer.Serialize(item, options);
    }

    public static class JSONParser {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, JSONWriter.options);
    }
}
