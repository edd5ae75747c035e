/*
 * Serializes a Reply with Json.NET, then adds this assembly's version and the module identity as
 * extra top-level properties.
 */
using System;
using System.Globalization;
using System.IO;
using GarvaRel.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanrenix.Rdr2
{
    internal static class Rdr2Wire
    {
        internal static readonly string Version = typeof(Rdr2Wire).Assembly.GetName().Version.ToString(3);
        internal static string Encode(Reply reply, Rdr2ModuleIdentity identity)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings());
            var replyJson = JObject.FromObject(reply, serializer);
            // Indexer assignment replaces any Version property already present in the serialized
            // reply.
            replyJson["Version"] = Version;
            replyJson["ModuleIdentity"] = JObject.FromObject(identity, serializer);
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            using (var j = new JsonTextWriter(writer))
            {
                replyJson.WriteTo(j);
                j.Flush();
                return writer.ToString();
            }
        }
    }
}
