/*
 * Converts between JSON text and the Request and Reply types using Newtonsoft.Json. Read accepts
 * only a flat object of known scalar properties and throws IOException on anything else. Write
 * emits every Reply field in a fixed order with invariant culture and refuses non-finite numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace GarvaRel.Modules
{
    internal static class WireCodec{
        internal static Request Read(string input){
            // The limit counts UTF-16 characters of the string, not encoded bytes.
            if(input==null||input.Length>4096)throw new IOException("Invalid request length");
            // DateParseHandling.None keeps date-like strings as String tokens for Text, and
            // MaxDepth makes the reader throw on deeper nesting.
            using(JsonTextReader reader=new JsonTextReader(new StringReader(input)){DateParseHandling=DateParseHandling.None,FloatParseHandling=FloatParseHandling.Double,MaxDepth=2}){
                if(!reader.Read()||reader.TokenType!=JsonToken.StartObject)throw new IOException("Request object required");
                // names uses ordinal comparison, so a property named type is not a duplicate of
                // Type but falls to the default rejection.
                Request request=new Request();HashSet<string> names=new HashSet<string>(StringComparer.Ordinal);
                while(reader.Read()){
                    // The object must end the input, so any token after the closing brace fails;
                    // properties absent from the input keep the Request's default values.
                    if(reader.TokenType==JsonToken.EndObject){if(reader.Read())throw new IOException("Extra root token");return request;}
                    if(reader.TokenType!=JsonToken.PropertyName)throw new IOException("Request property required");
                    string name=(string)reader.Value;if(!names.Add(name)||!reader.Read())throw new IOException("Duplicate/missing property");
                    switch(name){
                        case "Type":request.Type=Text(reader);break;
                        case "Id":request.Id=Text(reader);break;
                        case "Game":request.Game=Text(reader);break;
                        case "Operation":request.Operation=Text(reader);break;
                        // Only an Integer token is taken; a value outside the Int32 range makes
                        // Convert.ToInt32 throw OverflowException instead of IOException.
                        case "Protocol":if(reader.TokenType!=JsonToken.Integer)throw new IOException("Integer protocol required");request.Protocol=Convert.ToInt32(reader.Value,CultureInfo.InvariantCulture);break;
                        case "Enabled":if(reader.TokenType!=JsonToken.Boolean)throw new IOException("Boolean Enabled required");request.Enabled=(bool)reader.Value;break;
                        // Integer and Float tokens both become a double, and Finite then rejects
                        // NaN or infinity.
                        case "Amount":if(reader.TokenType!=JsonToken.Integer&&reader.TokenType!=JsonToken.Float)throw new IOException("Numeric Amount required");request.Amount=Convert.ToDouble(reader.Value,CultureInfo.InvariantCulture);Finite(request.Amount);break;
                        // Every other member is rejected at the boundary.
                        default:throw new IOException("Unexpected request property");
                    }
                }
                // Reached when the input ends before the closing brace.
                throw new IOException("Unclosed request object");
            }
        }
        static string Text(JsonTextReader r){if(r.TokenType!=JsonToken.String)throw new IOException("String property required");return(string)r.Value;}
        static void Finite(double value){if(double.IsNaN(value)||double.IsInfinity(value))throw new IOException("Nonfinite wire number");}
        static void Strings(JsonTextWriter w,string key,string[] values){
            // A null array is written as an empty JSON array, never as null.
            w.WritePropertyName(key);w.WriteStartArray();foreach(string value in values??new string[0])w.WriteValue(value);w.WriteEndArray();
        }
        internal static string Write(Reply reply){
            if(reply==null)throw new IOException("Missing reply");
            StringWriter sw=new StringWriter(CultureInfo.InvariantCulture);
            // CloseOutput false leaves the StringWriter open when the JSON writer is disposed, so
            // ToString after the using block still returns the text.
            using(JsonTextWriter w=new JsonTextWriter(sw){Formatting=Formatting.None,Culture=CultureInfo.InvariantCulture,CloseOutput=false}){
                w.WriteStartObject();
                w.WritePropertyName("Ok");w.WriteValue(reply.Ok);w.WritePropertyName("Error");w.WriteValue(reply.Error);
                w.WritePropertyName("ErrorCode");w.WriteValue(reply.ErrorCode);
                w.WritePropertyName("Game");w.WriteValue(reply.Game);w.WritePropertyName("Mode");w.WriteValue(reply.Mode);
                w.WritePropertyName("Version");w.WriteValue(reply.Version);w.WritePropertyName("Protocol");w.WriteValue(reply.Protocol);
                w.WritePropertyName("OfflinePolicyVersion");w.WriteValue(reply.OfflinePolicyVersion);
                Strings(w,"Capabilities",reply.Capabilities);Strings(w,"Active",reply.Active);
                w.WritePropertyName("Values");w.WriteStartObject();
                // A non-finite value or Result throws before the object closes, so no partial
                // reply is returned.
                foreach(KeyValuePair<string,double> item in reply.Values){Finite(item.Value);w.WritePropertyName(item.Key);w.WriteValue(item.Value);}w.WriteEndObject();
                Finite(reply.Result);w.WritePropertyName("Result");w.WriteValue(reply.Result);
                w.WriteEndObject();w.Flush();
            }
            return sw.ToString();
        }
    }
}
