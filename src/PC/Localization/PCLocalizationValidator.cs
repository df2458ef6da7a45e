/*
 * A Unity component with no fields or methods of its own.
 */
using UnityEngine;

namespace PC.Localization
{
    public class PCLocalizationValidator : MonoBehaviour
    {
    }
}
