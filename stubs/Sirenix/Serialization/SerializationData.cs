// Stand-in for Odin Serializer's SerializationData (Sirenix.Serialization): the type of Odin's own serialized blob, which the game's save code skips.
namespace Sirenix.Serialization
{
    public struct SerializationData
    {
    }
}
