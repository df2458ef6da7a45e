/*
 * Tracks one success or failure condition of a running quest instance. Only the description's ID
 * is serialized. After deserialization the object subscribes to the game-loaded event, then looks
 * the description up by that ID in the quest asset's success or failure list. Close freezes
 * progress and fulfilment, and after that the getters return the stored values instead of
 * evaluating the condition against the quest instance.
 */
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using PC.Conditions;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Quests
{
    public class PCQuestConditionInstance : VMSerializableScriptableObject
    {
        [Inject] private IGameManager GameManager;
        
        [SerializeField] private string ConditionDescriptionID;
        
        [field: SerializeField, JsonIgnore]
        public PCConditionDescription ConditionDescription { get; private set; }
        [field: SerializeField]
        public PCQuestInstance QuestInstance { get; private set; }
        [field: SerializeField]
        public bool IsSuccessCondition { get; private set; }
        [field: SerializeField]
        public bool IsClosed { get; private set; }

        /// <summary>
        /// Written only by Close and read only once IsClosed is true.
        /// </summary>
        [SerializeField] private bool WasFullfileedWhenClosed;
        [SerializeField] private int OnClosedValue;

        public void Initialize(PCQuestInstance questInstance, bool isSuccessCondition, string conditionDescriptionId, PCConditionDescription conditionDescription)
        {
            QuestInstance = questInstance;
            IsSuccessCondition = isSuccessCondition;
            ConditionDescriptionID = conditionDescriptionId;
            ConditionDescription = conditionDescription;
        }

        /// <summary>
        /// Unsubscribes from game-loaded only when the game controller allows OnDestroy logic for
        /// this object.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                GameManager.EventGameLoaded -= OnGameLoaded;
            }
        
            base.OnDestroy();
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager) // In async serialization - link might is not set
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// A one-shot handler that unsubscribes itself first. A missing ID is logged, leaving
        /// ConditionDescription null.
        /// </summary>
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;


            var descriptionList = IsSuccessCondition ? QuestInstance.Quest.Asset.SuccessConditionDescriptions : QuestInstance.Quest.Asset.FailtureConditionDescriptions;
            ConditionDescription = descriptionList.FirstOrDefault(desc => desc.Id.Equals(ConditionDescriptionID));

            if (ConditionDescription == null)
            {
                Debug.LogError(this + " No ConditionDescription with id: " + ConditionDescriptionID);
            }
        }

        /// <summary>
        /// Progress and fulfilment are captured before IsClosed is set, because while the condition
        /// is open both getters still evaluate it live.
        /// </summary>
        public void Close()
        {
            OnClosedValue = GetProgress();
            WasFullfileedWhenClosed = IsFulfilled();
            IsClosed = true;
        }

        /// <summary>
        /// A closed condition keeps whether it was met when closed. An open one is evaluated
        /// live.
        /// </summary>
        public bool IsFulfilled() => IsClosed ? WasFullfileedWhenClosed : ConditionDescription.CheckCondition(QuestInstance);
        public int GetProgress() => !IsClosed ? ConditionDescription.GetProgress(QuestInstance) : OnClosedValue;
        public int GetRequiredValue() => ConditionDescription.GetRequiredValue(QuestInstance);

        /// <summary>
        /// Both calls pass the work to the description, using the quest instance as the context.
        /// </summary>
        public bool TryFullfill() => ConditionDescription.FullfillCondition(QuestInstance);
        public bool TryUnfullfill() => ConditionDescription.UnfullfillCondition(QuestInstance);

        public string GetLog()
        {
            return QuestInstance.Quest.GetConditionDescriptionText(ConditionDescription);
        }
    }
}
