/*
 * Converts between JSON text and the Request and Reply types using a strict hand-written reader
 * and writer. Read accepts a single flat object of at most 4096 characters in which each known
 * property appears at most once with a fixed JSON type; anything else raises IOException. Write
 * emits every Reply field in a fixed order as compact, culture-invariant JSON and rejects NaN or
 * infinite numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace GarvaRel.Modules {
internal static class WireCodec{
 internal static Request Read(string input){
  if(input==null||input.Length>4096)throw new IOException("Invalid request length");
  using(var reader=new JsonTextReader(new StringReader(input))){
   // Dates stay strings, floats parse as double, and MaxDepth caps nesting; a nested value would
   // also fail the per-property type checks.
   reader.DateParseHandling=DateParseHandling.None;reader.FloatParseHandling=FloatParseHandling.Double;reader.MaxDepth=2;
   if(!reader.Read()||reader.TokenType!=JsonToken.StartObject)throw new IOException("Request object required");
   var result=new Request();var seen=new HashSet<string>(StringComparer.Ordinal);
   while(reader.Read()){
    // Nothing may follow the closing brace, so a second root value after the object is rejected.
    if(reader.TokenType==JsonToken.EndObject){if(reader.Read())throw new IOException("Extra root token");return result;}
    if(reader.TokenType!=JsonToken.PropertyName)throw new IOException("Request property required");
    // The ordinal set rejects a repeated key such as two "Id" entries instead of letting the last
    // one win; the following Read moves onto the value.
    var key=(string)reader.Value;if(!seen.Add(key)||!reader.Read())throw new IOException("Duplicate/missing property");
    switch(key){
     case "Type":result.Type=Text(reader);break;case "Id":result.Id=Text(reader);break;
     case "Game":result.Game=Text(reader);break;case "Operation":result.Operation=Text(reader);break;
     // Only an integer token is accepted, so 2.0 or "2" fails; an integer outside int range throws
     // from Convert rather than as IOException.
     case "Protocol":if(reader.TokenType!=JsonToken.Integer)throw new IOException("Integer protocol required");result.Protocol=Convert.ToInt32(reader.Value,CultureInfo.InvariantCulture);break;
     case "Enabled":if(reader.TokenType!=JsonToken.Boolean)throw new IOException("Boolean Enabled required");result.Enabled=(bool)reader.Value;break;
     // Integer and float tokens both become double, and Finite then rejects any NaN or infinite
     // result.
     case "Amount":if(reader.TokenType!=JsonToken.Integer&&reader.TokenType!=JsonToken.Float)throw new IOException("Numeric Amount required");result.Amount=Convert.ToDouble(reader.Value,CultureInfo.InvariantCulture);Finite(result.Amount);break;
     default:throw new IOException("Unexpected request property");
    }
   }
   // Reached when the text ends before the closing brace, as with {"Id":"a".
   throw new IOException("Unclosed request object");
  }
 }
 private static string Text(JsonTextReader r){if(r.TokenType!=JsonToken.String)throw new IOException("String property required");return (string)r.Value;}
 private static void Finite(double value){if(double.IsNaN(value)||double.IsInfinity(value))throw new IOException("Nonfinite wire number");}
 /// <summary>
 /// A null array is written as an empty array, so both list keys always appear.
 /// </summary>
 private static void Strings(JsonTextWriter w,string key,string[] values){w.WritePropertyName(key);w.WriteStartArray();foreach(var item in values??new string[0])w.WriteValue(item);w.WriteEndArray();}
 internal static string Write(Reply answer){
  if(answer==null)throw new IOException("Missing reply");
  var output=new StringWriter(CultureInfo.InvariantCulture);
  using(var w=new JsonTextWriter(output){Formatting=Formatting.None,Culture=CultureInfo.InvariantCulture,CloseOutput=false}){
   w.WriteStartObject();w.WritePropertyName("Ok");w.WriteValue(answer.Ok);w.WritePropertyName("Error");w.WriteValue(answer.Error);
   w.WritePropertyName("ErrorCode");w.WriteValue(answer.ErrorCode);w.WritePropertyName("Game");w.WriteValue(answer.Game);
   w.WritePropertyName("Mode");w.WriteValue(answer.Mode);w.WritePropertyName("Version");w.WriteValue(answer.Version);
   w.WritePropertyName("Protocol");w.WriteValue(answer.Protocol);w.WritePropertyName("OfflinePolicyVersion");w.WriteValue(answer.OfflinePolicyVersion);
   Strings(w,"Capabilities",answer.Capabilities);Strings(w,"Active",answer.Active);
   // Each value is checked before its key is written, so a nonfinite entry aborts the whole write
   // and no partial text is returned.
   w.WritePropertyName("Values");w.WriteStartObject();foreach(var value in answer.Values){Finite(value.Value);w.WritePropertyName(value.Key);w.WriteValue(value.Value);}w.WriteEndObject();
   Finite(answer.Result);w.WritePropertyName("Result");w.WriteValue(answer.Result);w.WriteEndObject();w.Flush();
  }
  return output.ToString();
 }
}
}
