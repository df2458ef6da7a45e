/*
 * Base for stackable notifications; it owns one lazily created source data object and a
 * runtime-only click action rebuilt from it.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;

namespace PC.Notifications {
    public class PCNotificationStackableEntity : VMSerializableScriptableObject {
        /// <summary>
        /// Excluded from JSON, so after loading it is null until RebuildGoToLocationAction runs
        /// again.
        /// </summary>
        [JsonIgnore] private Action _RuntimeGoToLocationAction;

        [SerializeField] private PCNotificationSourceData _SourceData;

        public PCNotificationSourceData SourceData {
            get {
                if (_SourceData == null) {
                    _SourceData = GenericFactory.Create<PCNotificationSourceData>(this);
                }

                return _SourceData;
            }
        }

        /// <summary>
        /// Returns this so the call can be chained.
        /// </summary>
        public PCNotificationStackableEntity RebuildGoToLocationAction(ENotificationType notificationType) {
            _RuntimeGoToLocationAction = SourceData.RebuildGoToLocationAction(notificationType);
            return this;
        }

        public void GoToLocation() {
            // Does nothing when no action was built or none applies to the type.
            _RuntimeGoToLocationAction?.Invoke();
        }
    }
}
