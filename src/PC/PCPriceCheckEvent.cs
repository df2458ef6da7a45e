/*
 * Event hub asset for price checks. Callers invoke the Notify, BindText and UnbindText methods,
 * and each one forwards its arguments to the matching C# event. When an event has no subscribers,
 * the call does nothing, because every method uses a null-conditional invoke.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using IXRANEX;

namespace PC
{
    /// <summary>
    /// Price check event scriptable object. This scriptable object is needed for the price check feature in the gameplay.
    /// </summary>

    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "PCPriceCheckEvent", menuName = "PC/Events/Price Check")]
    public class PCPriceCheckEvent : VMScriptableObject
    {
        // Subscribers
        public event Action<GameObject, PCResource, bool> PriceCheck;
        /// <summary>
        /// RegisterText and UnregisterText are raised by BindText and UnbindText, so subscribers
        /// see text components join and leave.
        /// </summary>
        public event Action<TextMeshProUGUI> RegisterText;
        public event Action<TextMeshProUGUI> UnregisterText;
        public event Action<List<TextMeshProUGUI>> ClearPriceCheck;
        public event Action<GameObject> TryClearPriceCheck;

        public void NotifyPriceCheck(GameObject gameObject, PCResource resource, bool highlight)
        {
            PriceCheck?.Invoke(gameObject, resource, highlight);
        }

        public void BindText(TextMeshProUGUI text)
        {
            RegisterText?.Invoke(text);
        }

        public void UnbindText(TextMeshProUGUI text)
        {
            UnregisterText?.Invoke(text);
        }

        /// <summary>
        /// This passes the whole list to subscribers in one call, while NotifyTryClearPriceCheck
        /// sends only a single object.
        /// </summary>
        public void NotifyClear(List<TextMeshProUGUI> texts)
        {
            ClearPriceCheck?.Invoke(texts);
        }

        public void NotifyTryClearPriceCheck(GameObject gameObject)
        {
            TryClearPriceCheck?.Invoke(gameObject);
        }
    }
}
