/*
 * JSON message shapes sent over EngineBridge's pipe. Newtonsoft.Json uses the field names as wire
 * keys.
 */
using System.Collections.Generic;

namespace GarvaRel.Modules
{
    public sealed class Request
    {
        public int Protocol;
        public bool Enabled;
        public double Amount;
        public string Type = "";
        public string Id = "";
        public string Game = "";
        public string Operation = "";
    }

    public sealed class Reply
    {
        public double Result;
        /// <summary>
        /// Ok defaults to true, so every error path must set it to false.
        /// </summary>
        public bool Ok = true;
        public string Error = "";
        public string ErrorCode = "";
        public string Game = "";
        public string Mode = "unknown";
        public string Version = "";
        /// <summary>
        /// These defaults equal OfflinePolicy.Protocol and Version, and EngineBridge overwrites
        /// them on success.
        /// </summary>
        public int Protocol = 2;
        public int OfflinePolicyVersion = 1;
        public string[] Capabilities = new string[0];
        public string[] Active = new string[0];
        public Dictionary<string, double> Values = new Dictionary<string, double>();
    }
}
