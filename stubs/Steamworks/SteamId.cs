// Stand-in for Facepunch.Steamworks' SteamId (Steamworks): a Steam account id.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
