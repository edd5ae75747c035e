/*
 * Converts between request and reply objects and compact JSON text. Read walks a JsonTextReader
 * token by token into a Request. It accepts only a flat object with known, non-repeated properties
 * of fixed token types, and throws IOException on any other input. Write emits every Reply field
 * in a fixed order, rejects non-finite numbers, and uses a locally built serializer only for the
 * string arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    // Requests are parsed from a bounded token stream with a
    // fixed set of properties; no type binding is involved.
    internal static class WireCodec
    {
        internal static Request Read(string input)
        {
            // The limit counts UTF-16 characters, not bytes; null input is rejected with the same
            // exception.
            if(input == null || input.Length > 4096)
                throw new IOException("Invalid request length");
            using(JsonTextReader r = new JsonTextReader(new StringReader(input)))
            {
                r.DateParseHandling = DateParseHandling.None;
                r.FloatParseHandling = FloatParseHandling.Double;
                // Any value nested deeper than the root's properties makes the reader throw, and a
                // nested array or object also fails the token checks below.
                r.MaxDepth = 2;
                if(!r.Read() || r.TokenType != JsonToken.StartObject)
                    throw new IOException("Request object required");
                Request q = new Request();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                while(r.Read())
                {
                    if(r.TokenType == JsonToken.EndObject)
                    {
                        // Anything after the closing brace, including a second object, fails.
                        if(r.Read()) throw new IOException("Extra root token");
                        return q;
                    }
                    if(r.TokenType != JsonToken.PropertyName)
                        throw new IOException("Request property required");
                    string key = (string)r.Value;
                    // Names are compared ordinally, so "type" is not a duplicate of "Type" but
                    // fails as an unexpected property; each value is read before the switch runs.
                    if(!seen.Add(key) || !r.Read())
                        throw new IOException("Duplicate/missing property");
                    switch(key)
                    {
                    // The string fields accept only JSON strings; null or a number throws.
                    case "Type": q.Type = Text(r); break;
                    case "Id": q.Id = Text(r); break;
                    case "Game": q.Game = Text(r); break;
                    case "Operation": q.Operation = Text(r); break;
                    case "Protocol":
                        if(r.TokenType != JsonToken.Integer)
                            throw new IOException("Integer protocol required");
                        // Integer tokens arrive as 64-bit values, so a number outside the Int32
                        // range makes the conversion throw rather than truncate.
                        q.Protocol = Convert.ToInt32(r.Value,CultureInfo.InvariantCulture);
                        break;
                    case "Enabled":
                        if(r.TokenType != JsonToken.Boolean)
                            throw new IOException("Boolean Enabled required");
                        q.Enabled = (bool)r.Value;
                        break;
                    case "Amount":
                        if(r.TokenType != JsonToken.Integer && r.TokenType != JsonToken.Float)
                            throw new IOException("Numeric Amount required");
                        // An integer such as 5 becomes 5.0, and non-finite literals such as NaN
                        // are rejected by Finite.
                        q.Amount = Convert.ToDouble(r.Value,CultureInfo.InvariantCulture);
                        Finite(q.Amount);
                        break;
                    default: throw new IOException("Unexpected request property");
                    }
                }
                // Reached when the input ends before the root object closes.
                throw new IOException("Unclosed request object");
            }
        }

        static string Text(JsonTextReader r)
        {
            if(r.TokenType != JsonToken.String)
                throw new IOException("String property required");
            return (string)r.Value;
        }

        static void Finite(double value)
        {
            // Read and Write both use this check, so NaN and infinities are refused in both
            // directions.
            if(double.IsNaN(value) || double.IsInfinity(value))
                throw new IOException("Nonfinite wire number");
        }

        static JsonSerializer Serializer()
        {
            // CreateDefault/Serializer.Default can retain
            // process-wide TypeNameHandling and converter hooks.
            return JsonSerializer.Create(new JsonSerializerSettings
            {
                Culture=CultureInfo.InvariantCulture,
                TypeNameHandling=TypeNameHandling.None,
                DateParseHandling=DateParseHandling.None,
                FloatParseHandling=FloatParseHandling.Double,
                MaxDepth=2
            });
        }

        static void Strings(JsonTextWriter w,JsonSerializer serializer,string key,string[] values)
        {
            w.WritePropertyName(key);
            // A missing array is written as an empty one.
            serializer.Serialize(w,values ?? new string[0]);
        }

        internal static string Write(Reply q)
        {
            if(q == null)
                throw new IOException("Missing reply");
            // Invariant culture keeps number formatting independent of the process culture.
            StringWriter s = new StringWriter(CultureInfo.InvariantCulture);
            using(JsonTextWriter w = new JsonTextWriter(s))
            {
                w.Formatting = Formatting.None;
                w.Culture = CultureInfo.InvariantCulture;
                // Keeps s open when the writer is disposed, so its text can still be read
                // afterwards.
                w.CloseOutput = false;
                w.WriteStartObject();
                w.WritePropertyName("Ok"); w.WriteValue(q.Ok);
                w.WritePropertyName("Error"); w.WriteValue(q.Error);
                w.WritePropertyName("ErrorCode"); w.WriteValue(q.ErrorCode);
                w.WritePropertyName("Game"); w.WriteValue(q.Game);
                w.WritePropertyName("Mode"); w.WriteValue(q.Mode);
                w.WritePropertyName("Version"); w.WriteValue(q.Version);
                // Built on every call and used only to serialize the two string arrays.
                JsonSerializer serializer = Serializer();
                w.WritePropertyName("Protocol"); w.WriteValue(q.Protocol);
                w.WritePropertyName("OfflinePolicyVersion");
                w.WriteValue(q.OfflinePolicyVersion);
                Strings(w,serializer,"Capabilities",q.Capabilities);
                Strings(w,serializer,"Active",q.Active);
                w.WritePropertyName("Values");
                w.WriteStartObject();
                // Each value is checked before its name is written, so a non-finite entry throws
                // partway through the object and the partial text is lost with the exception.
                foreach(KeyValuePair<string,double> e in q.Values)
                {
                    Finite(e.Value);
                    w.WritePropertyName(e.Key);
                    w.WriteValue(e.Value);
                }
                w.WriteEndObject();
                // Result is checked after Values, so it can throw only after every map value has
                // passed.
                Finite(q.Result);
                w.WritePropertyName("Result"); w.WriteValue(q.Result);
                w.WriteEndObject();
                w.Flush();
            }
            return s.ToString();
        }
    }
}
