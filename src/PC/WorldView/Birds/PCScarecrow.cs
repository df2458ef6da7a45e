/*
 * Empty marker component; PCScarecrowDetector reacts to colliders whose GameObject carries it.
 */
using UnityEngine;

namespace PC.WorldView.Birds
{
    public class PCScarecrow : MonoBehaviour
    {
    }
}
