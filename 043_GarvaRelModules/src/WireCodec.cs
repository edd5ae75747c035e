/*
 * Converts between JSON text and the Request and Reply types. Read parses exactly one flat JSON
 * object with a forward-only JsonTextReader. It accepts only a fixed set of property names, each
 * at most once and with a required token type, and throws IOException on anything else. Properties
 * that are absent keep whatever values a new Request starts with. Write emits every Reply field in
 * a fixed order using invariant culture, and rejects non-finite numbers before writing them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    /// <summary>Strict protocol codec.  Unknown or duplicate fields and oversized requests are rejected.</summary>
    internal static class WireCodec
    {
        internal static Request Read(string input)
        {
            // The limit counts UTF-16 characters, not bytes. Null input is reported as an invalid
            // length.
            if (input == null || input.Length > 4096) throw new System.IO.IOException("Invalid request length");
            // DateParseHandling.None keeps date-like strings as String tokens so Text accepts
            // them, and FloatParseHandling.Double makes decimal amounts arrive as double.
            using (var r = new JsonTextReader(new System.IO.StringReader(input)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double, MaxDepth = 2 })
            {
                if (!r.Read() || r.TokenType != JsonToken.StartObject) throw new System.IO.IOException("Request object required");
                Request q = new Request(); var seen = new HashSet<string>(StringComparer.Ordinal); while (r.Read())
                {
                    // After the closing brace, any further token, such as a second object, is
                    // rejected. Trailing whitespace yields no token and is fine.
                    if (r.TokenType == JsonToken.EndObject) { if (r.Read()) throw new System.IO.IOException("Extra root token"); return q; }
                    if (r.TokenType != JsonToken.PropertyName) throw new System.IO.IOException("Request property required");
                    // Keys are compared ordinally, so "type" is a different key from "Type" and
                    // falls to the default case. The second Read moves the reader onto the
                    // property's value.
                    string key = (string)r.Value; if (!seen.Add(key) || !r.Read()) throw new System.IO.IOException("Duplicate/missing property");
                    switch (key)
                    {
                        case "Type": q.Type = Text(r); break;
                        case "Id": q.Id = Text(r); break;
                        case "Game": q.Game = Text(r); break;
                        case "Operation": q.Operation = Text(r); break;
                        // Only a JSON integer token is accepted, so 1.0 is rejected here.
                        case "Protocol": if (r.TokenType != JsonToken.Integer) throw new System.IO.IOException("Integer protocol required"); q.Protocol = Convert.ToInt32(r.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                        case "Enabled": if (r.TokenType != JsonToken.Boolean) throw new System.IO.IOException("Boolean Enabled required"); q.Enabled = (bool)r.Value; break;
                        // Both 5 and 5.0 yield 5.0. Finite rejects NaN or infinity if the reader
                        // produced one.
                        case "Amount": if (r.TokenType != JsonToken.Integer && r.TokenType != JsonToken.Float) throw new System.IO.IOException("Numeric Amount required"); q.Amount = Convert.ToDouble(r.Value, System.Globalization.CultureInfo.InvariantCulture); Finite(q.Amount); break;
                        default: throw new System.IO.IOException("Unexpected request property");
                    }
                }
                // Reached when the text ends before the root object closes.
                throw new System.IO.IOException("Unclosed request object");
            }
        }
        private static string Text(JsonTextReader r) { if (r.TokenType != JsonToken.String) throw new System.IO.IOException("String property required"); return (string)r.Value; }
        private static void Finite(double value) { if (double.IsNaN(value) || double.IsInfinity(value)) throw new System.IO.IOException("Nonfinite wire number"); }
        /// <summary>
        /// A null array is written as an empty JSON array.
        /// </summary>
        private static void Strings(JsonTextWriter w, string key, string[] values) { w.WritePropertyName(key); w.WriteStartArray(); foreach (string v in values ?? new string[0]) w.WriteValue(v); w.WriteEndArray(); }
        internal static string Write(Reply q)
        {
            if (q == null) throw new System.IO.IOException("Missing reply");
            var text = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(text) { Formatting = Formatting.None, Culture = System.Globalization.CultureInfo.InvariantCulture, CloseOutput = false })
            {
                w.WriteStartObject(); w.WritePropertyName("Ok"); w.WriteValue(q.Ok); w.WritePropertyName("Error"); w.WriteValue(q.Error); w.WritePropertyName("ErrorCode"); w.WriteValue(q.ErrorCode); w.WritePropertyName("Game"); w.WriteValue(q.Game);
                w.WritePropertyName("Mode"); w.WriteValue(q.Mode); w.WritePropertyName("Version"); w.WriteValue(q.Version); w.WritePropertyName("Protocol"); w.WriteValue(q.Protocol); w.WritePropertyName("OfflinePolicyVersion"); w.WriteValue(q.OfflinePolicyVersion); Strings(w, "Capabilities", q.Capabilities);
                // Each value is checked with Finite before being written, so a NaN aborts the
                // whole reply and no partial text is returned.
                Strings(w, "Active", q.Active); w.WritePropertyName("Values"); w.WriteStartObject(); foreach (var value in q.Values) { Finite(value.Value); w.WritePropertyName(value.Key); w.WriteValue(value.Value); } w.WriteEndObject(); Finite(q.Result); w.WritePropertyName("Result"); w.WriteValue(q.Result); w.WriteEndObject(); w.Flush();
            }
            return text.ToString();
        }
    }
}
