using UnityEngine;

namespace PC
{
    /// <summary>
    /// Marks, in a level, where the camera starts: at the first game start the camera target moves
    /// to this object's position and looks along its forward vector.
    /// </summary>
    public class PCMapSquareStartCameraHolder : MonoBehaviour
    {
    }
}
