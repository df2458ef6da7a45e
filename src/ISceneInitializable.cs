/// <summary>
/// Contract for scene objects that attempt initialization through TryInitialize.
/// </summary>
public interface ISceneInitializable
{
    void TryInitialize();
}
