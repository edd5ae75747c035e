/*
 * Weapon feature status carried in replies; a new instance has schema 1 and state off.
 */
namespace Lanrenix.Rdr2
{
    public sealed class Rdr2WeaponStatus
    {
        public int Schema = 1;
        public string Nonce = "";
        public string State = "off";
        public bool Selected;
        public bool Active;
        public string Code = "";
        public string Detail = "";
    }
}
