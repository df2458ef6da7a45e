/*
 * Closes a building for a set number of ticks, or indefinitely, and reopens it when the timer runs
 * out or Open is called. Initialize requests the closed-building effect for effect-sourced
 * closures, pauses the building, closes its citizen holder and logs the closure. Open undoes those
 * steps, refills workforces, logs the reopening and destroys this object. After deserialization,
 * the effect is requested again once the game finishes loading.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using PC.Extensions;
using PC.Notifications;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Buildings
{
    public class PCBuildingClosureData : VMSerializableScriptableObject
    {
        public enum ESource
        {
            Effect,
            Other,
        }
        /// <summary>
        /// This stays true after the timer fires or is unregistered, because both paths set Timer
        /// to null.
        /// </summary>
        public bool IsInfinitelyClosed => Timer == null;
        [SerializeField] private bool               IsOpen;
        [SerializeField] private PCBuildingInstance RelatedBuilding;
        [field: SerializeField] public string       LocalizationKey { get; private set; }
        [field: SerializeField] public PCTimeTickBasedEvent Timer     { get; private set; }
        [field: SerializeField] public ESource              Source    { get; private set; }

        [Inject] protected INotificationManager NotificationManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCTerrainGridManager TerrainGridManager;
        [Inject] private IGameManager         GameManager;
        public PCBuildingClosureData Initialize(PCBuildingInstance targetBuilding, int timeInTicks, string localizationKey, ESource source = ESource.Other)
        {
            LocalizationKey = localizationKey;
            RelatedBuilding = targetBuilding;
            Source = source;
            SpawnEffect();

            // Zero or more ticks create a timer that calls OnTimeOut. A negative value, such as
            // -1, skips the timer, so the building stays closed until Open is called.
            if (timeInTicks >= 0)
            {
                Timer = PoolingManager.Create<PCTimeTickBasedEvent>(this).Initialize(timeInTicks, OnTimeOut);
            }

            targetBuilding.Pause();

            if (targetBuilding.ActiveFunction is IPCBuildingFunctionModuleCitizensHolderProvider holderProvider)
            {
                holderProvider.CitizensHolderModule.Close();
            }

            SendLawInstantEndedNotification(false);

            return this;
        }
        public void OnTimeOut(PCTimeTickBasedEvent tickBasedEvent)
        {
            // Timer is cleared first so that the UnregisterTimerEvent call inside Open skips
            // unregistering from the event that is currently firing.
            Timer = null;
            Open();
        }
        private void UnregisterTimerEvent()
        {
            if (Timer == null)
            {
                return;
            }

            Timer.Unregister(OnTimeOut, true);
            Timer = null;
        }
        public void Open()
        {
            // This guard stops the reopen steps from running twice.
            if (IsOpen)
            {
                return;
            }

            // Only effect-sourced closures requested the effect in SpawnEffect, so only they
            // remove it here.
            if (Source == ESource.Effect)
            {
                PCTerrainGridController.Instance.RequestRemoveStructureEffect(RelatedBuilding.GetStructureInstance(), TerrainGridManager.BuildingClosedEffectObject);
            }

            IsOpen = true;
            UnregisterTimerEvent();
            RelatedBuilding.RemoveClosureData();
            RelatedBuilding.Unpause();

            if (RelatedBuilding.ActiveFunction is IPCBuildingFunctionModuleCitizensHolderProvider holderProvider)
            {
                holderProvider.CitizensHolderModule.Open();
            }

            if (RelatedBuilding.ActiveFunction is PCBuildingFunctionWithWorkforces holderWithWorkforces)
            {
                holderWithWorkforces.CallFillUpWorkforces();
            }

            SendLawInstantEndedNotification(true);
            // Destroying the object triggers OnDestroy, which finds Timer already null and has
            // nothing left to unregister.
            DestroyImmediate(this);
        }
        private void SpawnEffect()
        {
            if (Source == ESource.Effect)
            {
                PCTerrainGridController.Instance.RequestStructureEffect(RelatedBuilding.GetStructureInstance(), TerrainGridManager.BuildingClosedEffectObject, true);
            }
        }
        public override void OnDestroy()
        {
            // Timer cleanup runs only when PCGameController.CanExecuteOnDestroyMethod allows it
            // for this object.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                UnregisterTimerEvent();
            }

            base.OnDestroy();
        }
        private void SendLawInstantEndedNotification(bool accessibilityState)
        {
            // Passing true selects the open log key and open visual, and false selects the closed
            // ones. The building's translated name fills the "Building" placeholder.
            var notification = NotificationManager
                                         .CreateNotificationObject<PCNotificationLog>(accessibilityState ? LocalizationStaticKeys.LOGS_Log_Building_Open : LocalizationStaticKeys.LOGS_Log_Building_Closed, 
                                                                                      accessibilityState ? Defaults.CommonVisualDefinition.BuildingOpen : Defaults.CommonVisualDefinition.BuildingClosed, 
                                                                                      ENotificationType.BuildingAccessibilityChange, 
                                                                                      new Dictionary<string, string>()
                                                                                      {
                                                                                          { "Building", RelatedBuilding.GetNameKey().GetTranslationFromId(null, true, null) }
                                                                                      })
                                         .AsLow().SetSource(RelatedBuilding.GetStructureInstance(), null, true);

            NotificationManager.SendLog(notification);
        }
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager)
            {
                // The handler is subscribed while holding a lock on GameManager.
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }
        private void OnGameLoaded()
        {
            // Unsubscribing first means this runs once per load. It re-requests the effect, which
            // otherwise only Initialize requests.
            GameManager.EventGameLoaded -= OnGameLoaded;
            SpawnEffect();
        }
    }
}
