/*
 * An empty MonoBehaviour in the level generator namespace.
 */
using UnityEngine;

namespace PC.LevelGenerator
{
    public class PCMapSquaresController : MonoBehaviour
    {
    }
}
