/*
 * Holds the fixed schema, game and contract identifiers together with the loaded module's byte
 * length and hash; only code in this assembly can construct it.
 */
using Newtonsoft.Json;

namespace Lanrenix.Rdr2
{
    public sealed class Rdr2ModuleIdentity
    {
        public int Schema { get { return 1; } }
        public string GameId { get { return "rdr2"; } }
        public string ContractId { get { return "rdr2-story-351-v1"; } }
        public long ModuleBytes { get; private set; }
        public string ModuleSha256 { get; private set; }
        internal Rdr2ModuleIdentity(long bytes, string hash)
        {
            ModuleBytes = bytes;
            ModuleSha256 = hash;
        }
    }
}
