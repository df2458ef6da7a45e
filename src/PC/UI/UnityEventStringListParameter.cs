/*
 * Concrete serializable UnityEvent with a string-list argument for listener responses.
 */
using System.Collections.Generic;
using UnityEngine.Events;

namespace PC.UI
{
    [System.Serializable]
    public class UnityEventStringListParameter : UnityEvent<List<string>>
    {
    }
}
