/*
 * Holds the pool of portraits for unnamed citizens and exposes the list and its count read-only;
 * the read-only view is the same list, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;

namespace PC.UI
{
    [CreateAssetMenu(fileName = "NoNameCitizensVisualDefinition", menuName = "PC/VisualDefinitions/NoNameCitizensVisualDefinition")]
    public class PCUINoNameCitizensVisualDefinition : SerializedScriptableObject
    {
        [SerializeField] private List<Sprite> _NoNameCitizensPortraitsList = new List<Sprite>();
        public int NoNameCitizensPortraitsCount => NoNameCitizensPortraitsList.Count;
        public IReadOnlyCollection<Sprite> NoNameCitizensPortraitsList => _NoNameCitizensPortraitsList;
    }
}
