/*
 * Concrete serializable UnityEvent with an int argument for listener responses.
 */
using UnityEngine;
using UnityEngine.Events;

namespace PC.UI
{
    [System.Serializable]
    public class UnityEventIntParameter : UnityEvent<int>
    {
    }
}
