/*
 * Tells the injected game manager this object's scene name on Awake, and null when it is
 * destroyed.
 */
using UnityEngine;
using Zenject;

namespace PC.TerrainGrid
{
    public class PCTerrainSceneReporter : MonoBehaviour
    {
        [Inject] private IGameManager GameManager;
        void Awake()
        {
            GameManager.SetTerrainScene(gameObject.scene.name);
        }

        void OnDestroy()
        {
            GameManager.SetTerrainScene(null);
        }
    }
}
