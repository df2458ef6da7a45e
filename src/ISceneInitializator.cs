/// <summary>
/// Contract for a collector that takes ISceneInitializable objects registered for initialization.
/// </summary>
public interface ISceneInitializator 
{
    void RegisterToInitialize(ISceneInitializable initializable);
}
