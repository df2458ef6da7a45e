using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using I2.Loc;
using UnityEngine;
using Zenject;
using PC.Conditions;
using PC.Localization;
using IXRANEX;

namespace PC.Citizens
{
    /// <summary>
    /// Driven by two clocks: OnTick calls from TimeManager as an ITimeClient, and per-frame
    /// PCUpdate calls from UpdateController, the latter only while IsRegisteredAsUpdatable is set.
    /// </summary>
    public class PCCitizenLeadersCommentsManagerState : VMSerializableScriptableObject, ITimeClient, IUpdatable
    {
        #region Serialized & NonSerialized Private Variables

        /// <summary>
        /// Cap on QueuedSnippets; AddToQueuedSnippets and InsertToQueuedSnippets silently drop a
        /// snippet once four are queued, so a comment drawing more snippets than free slots loses
        /// the extra ones.
        /// </summary>
        private const int QueuedSnippetsLimit = 4;

        /// <summary>
        /// Prepended to each flag a comment sets or removes in ActivateComment, so a data flag
        /// named X becomes the city flag CitizenLeadersCommentsFlag_X.
        /// </summary>
        private const string CitizenLeadersCommentsFlagPrefix = "CitizenLeadersCommentsFlag_";

        /// <summary>
        /// Zenject fills these dependencies; Initialize, OnTick and every callback dereference
        /// them, so injection has to be complete before Initialize is called.
        /// </summary>
        [Inject] public PCTimeManager TimeManager;
        [Inject] private PCDefaults Defaults;
        [Inject] public PCUpdateController UpdateController;
        [Inject] public PCCitizenManager CitizenManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCCitizenTribeRelationManager CitizenTribeRelationManager;
        [Inject] public PC.GameEvents.PCGameEventsManager GameEventsManager;
        [Inject] private PC.Conditions.PCConditionManager ConditionManager;
        [Inject] private PC.Laws.PCLawManager LawManager;
        [Inject] private PC.TechTree.PCTechTreeManager TechTreeManager;
        [Inject] private PC.Localization.PCConditionalKeysManager ConditionalKeysManager;
        [Inject] private IGameManager GameManager;
        [Inject] private PC.Scenarios.PCScenarioManager ScenarioManager;
        [Inject] private PCTelemetryManager TelemetryManager;

        /// <summary>
        /// Every admitted comment keyed by its data ID; Dictionary.Add throws on a duplicate key,
        /// so admitted comments need unique IDs. Read by AllComments and the debug activators.
        /// </summary>
        [SerializeField] private Dictionary<string, PCCitizenLeaderCommentInstance> CommentsByID;
        /// <summary>
        /// While available, a comment sits in the pool matching its Instant flag; it leaves when it
        /// is requested or dropped as now-or-never, and comes back through RequestCommentReturn.
        /// </summary>
        [SerializeField] private List<PCCitizenLeaderCommentInstance> AvailableInstantComments;
        [SerializeField] private List<PCCitizenLeaderCommentInstance> AvailableIntervalComments;
        /// <summary>
        /// Comments whose return timer is running; RequestCommentReturn takes them out, and
        /// TriggerTribeComment may force one back early.
        /// </summary>
        [SerializeField] private List<PCCitizenLeaderCommentInstance> CommentsToReturn;
        /// <summary>
        /// Next comment waiting for its snippets to be drawn; RequestCommentActivation is the only
        /// method that adds to it.
        /// </summary>
        [SerializeField] private LinkedList<PCCitizenLeaderCommentInstance> QueuedComments;
        /// <summary>
        /// Source comment of the last activated snippet, read only by LastCommentDebugString; not
        /// serialized.
        /// </summary>
        private PCCitizenLeaderCommentInstance LastComment;

        /// <summary>
        /// Snippets waiting to be shown, in display order; tribe-triggered snippets are inserted
        /// ahead of untriggered ones.
        /// </summary>
        [SerializeField] private List<PCCitizenLeadersCommentSnippet> QueuedSnippets;
        [SerializeField] private PCCitizenLeadersCommentSnippet ActiveSnippet;
        /// <summary>
        /// Last shown snippet for each tribe ID, kept so TriggerTribeComment can re-queue it; an
        /// entry lasts until the tribe's timer calls ClearLastSnippet or a newer snippet for that
        /// tribe replaces it.
        /// </summary>
        [SerializeField] private Dictionary<string, PCCitizenLeadersCommentSnippet> LastInvokedSnippetsByTribeId = new Dictionary<string, PCCitizenLeadersCommentSnippet>();
        /// Time related counter fields
        [SerializeField] private Dictionary<PCCitizenTribe, PCTimeTickBasedEvent> TimersPerTribe = new Dictionary<PCCitizenTribe, PCTimeTickBasedEvent>();
        /// <summary>
        /// Condition types whose state may have changed since the last check; filled by event
        /// handlers, returned comments and the periodic death check, and consumed and cleared by
        /// TryInvokeOneOfWaitingInstantRequestComment.
        /// </summary>
        [SerializeField] private List<Type> WaitingInstantRequestsByConditionTypes = new List<Type>();
        /// <summary>
        /// Local counter for interval comments, reset to zero each time an interval comment is
        /// requested; separate from TimeManager.CurrentTick.
        /// </summary>
        [SerializeField] private int CurrentTick;
        /// <summary>
        /// Random threshold for CurrentTick, redrawn by SetIntervalTimer after each interval
        /// request.
        /// </summary>
        [SerializeField] private int TicksPerIntervalComments;
        /// <summary>
        /// Seconds accumulated in PCUpdate toward MinSecondsBetweenComments and
        /// SecondsPerCommentSnippet respectively.
        /// </summary>
        [SerializeField] private float CommentQueueTimer;
        [SerializeField] private float SnippetQueueTimer;
        /// <summary>
        /// Divisor applied to the global tick count in OnTick to pace the death-related condition
        /// checks.
        /// </summary>
        [SerializeField] private float DeathRelatedCommentsCheckFrequency;

        /// <summary>
        /// Shared by the comment and snippet timers: set when either one asks for updates, cleared
        /// when PCUpdate finds both queues empty. Because it is serialized, OnGameLoaded uses it to
        /// restore the registration after loading.
        /// </summary>
        [SerializeField] private bool IsRegisteredAsUpdatable;

        #endregion

        #region Non-Serialized Public Variables

        /// <summary>
        /// Raised with true when a snippet becomes active and with false whenever
        /// ClearActiveSnippet runs.
        /// </summary>
        public event Action<bool> EventNonSerializedCommentSnippetActivationChanged;
        /// <summary>
        /// Raised when a comment is added to QueuedComments or removed from it for activation; not
        /// raised when RequestCommentFromQueue drops a comment whose conditions fail.
        /// </summary>
        public event Action EventNonSerializedCommentQueueCountChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Builds a new list on every access.
        /// </summary>
        public IReadOnlyList<PCCitizenLeaderCommentInstance> AllComments => CommentsByID.Values.ToList();
        public IReadOnlyList<PCCitizenLeaderCommentInstance> AvailableComments => AvailableInstantComments;
        public IReadOnlyList<PCCitizenLeaderCommentInstance> AvailableIntervalCommentsList => AvailableIntervalComments;
        /// <summary>
        /// True once the number of distinct waiting condition types reaches the total number of
        /// conditions registered in ConditionManager across all targets; from then on further
        /// requests are ignored and the whole instant pool is considered instead of a filtered
        /// subset.
        /// </summary>
        private bool AreAllWaitingInstantRequestsByConditionTypes => WaitingInstantRequestsByConditionTypes.Count >= ConditionManager.ReadOnlyConditions.Sum((KeyValuePair<PCCondition.ETarget, Dictionary<string, PCCondition>> pair) => { return pair.Value.Count; });
        public PCCitizenLeadersCommentSnippet GetActiveSnippet() => ActiveSnippet;
        [field: SerializeField] public PCAnyLeaderCommentRecorder CommentsRecorder { get; private set; }
        /// <summary>
        /// Tick divisor for the waiting-request check in OnTick; it grows with
        /// TimeManager.TimeScale, so a faster game runs the check on fewer of its ticks. The
        /// integer cast truncates the quotient.
        /// </summary>
        private int TryInvokeOneOfWaitingInstantRequestCommentFreq => (int)(TimeManager.TimeScale / 0.1f);


        #endregion

        #region Public Methods

        public void Initialize(List<PCCitizenLeaderCommentAsset> comments)
        {
            // Created with this object as factory context; Initialize returns the recorder itself,
            // which is stored.
            CommentsRecorder = GenericFactory.Create<PCAnyLeaderCommentRecorder>(this).Initialize();
            // Collections are created here rather than in field initializers, so no other method
            // may run before Initialize.
            CommentsByID = new Dictionary<string, PCCitizenLeaderCommentInstance>();
            AvailableInstantComments = new List<PCCitizenLeaderCommentInstance>();
            AvailableIntervalComments = new List<PCCitizenLeaderCommentInstance>();
            CommentsToReturn = new List<PCCitizenLeaderCommentInstance>();
            QueuedComments = new LinkedList<PCCitizenLeaderCommentInstance>();
            QueuedSnippets = new List<PCCitizenLeadersCommentSnippet>();
            foreach (PCCitizenLeaderCommentAsset comment in comments)
            {
                // Null asset entries are logged and skipped instead of aborting the whole load.
                if (comment == null)
                {
                    Debug.LogError("There is a null entry in Assets list of _PCCitizenLeadersCommentsAssetSet asset. Please make sure you have commited every new asset or delete every null entry.");
                    continue;
                }

                // Priority 0 is rejected with an error and the comment is skipped entirely.
                if (comment.Data.Priority == 0)
                {
                    Debug.LogError("CitizenLeadersComments " + comment.Data.ID + " - Priority can't be 0.");
                    continue;
                }

                // Without a scenario both flags are true and every comment is admitted; with one,
                // a comment is admitted if any of its tags or its own ID appears in the scenario's
                // AvailableComments, so a scenario listing tag T admits every comment tagged T.
                bool checkIntersectTagAndAvailableComments = ScenarioManager && ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.AvailableComments.Intersect(comment.Data.Tag).Count() > 0 : true;
                bool scenarioContainsComment = ScenarioManager && ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.AvailableComments.Contains(comment.Data.ID) : true;
                if (checkIntersectTagAndAvailableComments || scenarioContainsComment)
                {
                    // Each instance is created once here and routed by its Instant flag into the
                    // instant or interval pool.
                    PCCitizenLeaderCommentInstance commentInstance = GenericFactory.Create<PCCitizenLeaderCommentInstance>(this).Initialize(comment, this);
                    CommentsByID.Add(comment.Data.ID, commentInstance);

                    if (commentInstance.Instant)
                    {
                        AvailableInstantComments.Add(commentInstance);
                    }
                    else
                    {
                        AvailableIntervalComments.Add(commentInstance);
                    }
                }
            }

            // Reciprocal of the base tick frequency; OnTick uses it as a modulus on the global
            // tick.
            DeathRelatedCommentsCheckFrequency = 1.0f / Defaults.BaseTickFrequency;
            // The first interval threshold has to exist before the time client is registered and
            // OnTick can compare against it.
            SetIntervalTimer();
            TimeManager.RegisterClient(this, 1);
            // Subscribes the game-event handlers; ClearCallbacks in OnDestroy undoes this.
            AddCallbacks();
        }

        private void SetIntervalTimer()
        {
            // Unity's integer Random.Range excludes its maximum, so the threshold lies between
            // MinTicksIntervalComments and MaxTicksIntervalComments minus one.
            TicksPerIntervalComments = UnityEngine.Random.Range(Defaults.MinTicksIntervalComments, Defaults.MaxTicksIntervalComments);
        }

        public int GetQueuedCommentsCount()
        {
            // IsNullOrEmpty also covers a queue that is still null before Initialize or after
            // OnDestroy.
            if (QueuedComments.IsNullOrEmpty() == false)
            {
                return QueuedComments.Count();
            }

            return 0;
        }

        /// Time & Update related functions

        public void OnTick(int tickFrequency)
        {
            CurrentTick++;

            // The interval comment fires on the tick after the threshold: with a threshold of 5,
            // CurrentTick reaches 6 on the sixth call, resets to 0, a new threshold is drawn and
            // an interval comment is requested.
            if (CurrentTick > TicksPerIntervalComments)
            {
                CurrentTick = 0;
                SetIntervalTimer();
                RequestIntervalCommentActivation();
            }

            // On an interval tick CurrentTick has just been reset to 0, and 0 modulo any divisor
            // is 0, so that tick also runs the waiting-request check.
            if (CurrentTick % TryInvokeOneOfWaitingInstantRequestCommentFreq == 0)
            {
                TryInvokeOneOfWaitingInstantRequestComment();
            }

            // Death counts are not tied to any subscribed event, so these condition types are
            // queued on a schedule and picked up by a later waiting-request check.
            if (TimeManager.CurrentTick % DeathRelatedCommentsCheckFrequency == 0)
            {
                RequestInstantCommentActivationByConditionType(typeof(PCConditionCityPeopleDiedSince), typeof(PCConditionCityPeopleDiedFromHungerSince), typeof(PCConditionCityPeopleDiedFromThirstSince), typeof(PCConditionCityPeopleDiedMurderedSince), typeof(PCConditionCityPeopleDiedFromIllnessSince));
            }
        }

        /// <summary>
        /// Runs each frame only while registered; the comment timer is held whenever a snippet is
        /// queued or shown, so a new comment does not start while an older one is still being
        /// displayed.
        /// </summary>
        public void PCUpdate()
        {
            if (QueuedComments.Count > 0 && QueuedSnippets.Count == 0 && ActiveSnippet == null)
            {
                CommentQueueTimer += Time.deltaTime;

                // The timer resets before the request, so a request that is deferred again waits a
                // full interval before the next try.
                if (CommentQueueTimer >= Defaults.MinSecondsBetweenComments)
                {
                    CommentQueueTimer = 0.0f;
                    RequestCommentFromQueue();
                }
            }

            // The snippet timer runs whenever snippets are queued, even with one active; if a
            // snippet is still active when it fires, TryActivateSnippetFromQueue leaves the queue
            // unchanged and the wait repeats.
            if (QueuedSnippets.Count > 0)
            {
                SnippetQueueTimer += Time.deltaTime;
                if (SnippetQueueTimer >= Defaults.SecondsPerCommentSnippet)
                {
                    SnippetQueueTimer = 0.0f;
                    RequestSnippetFromQueue();
                }
            }

            // With nothing queued the object leaves the update loop; CommentQueueTimerCheck or
            // SnippetQueueTimerCheck brings it back.
            if (QueuedComments.Count == 0 && QueuedSnippets.Count == 0)
            {
                IsRegisteredAsUpdatable = false;
                UpdateController.UnregisterRuntimeUpdatable(this);
            }
        }

        /// Comment queue functions
        private void SnippetQueueTimerCheck()
        {
            // Returning early leaves the running timer untouched, so only a fresh registration
            // resets the snippet timer.
            if (IsRegisteredAsUpdatable)
            {
                return;
            }

            SnippetQueueTimer = 0; //Setting timer on 0 as time between queued comments
            IsRegisteredAsUpdatable = true;
            UpdateController.RegisterRuntimeUpdatable(this);
        }

        /// <summary>
        /// Same pattern as SnippetQueueTimerCheck but resets the comment timer; because the
        /// registration flag is shared, only the timer of whichever check registers first gets
        /// reset.
        /// </summary>
        private void CommentQueueTimerCheck()
        {
            if (IsRegisteredAsUpdatable)
            {
                return;
            }

            CommentQueueTimer = 0; //Setting timer on 0 as time between queued comments
            IsRegisteredAsUpdatable = true;
            UpdateController.RegisterRuntimeUpdatable(this);
        }

        /// <summary>
        /// Makes a snippet the visible one: records it, reports it to telemetry, marks it on both
        /// the manager and its tribe, and stores it as that tribe's last invoked snippet.
        /// </summary>
        private void ActivateSnippet(PCCitizenLeadersCommentSnippet snippet) 
        {
            LastComment = snippet.SourceComment;
            CommentsRecorder.AddNewRecord(snippet, snippet.Tribe.TribeLeader.GetId(), snippet.SourceComment);
            CallLeaderCommentDisplayedEventInTelemetry(snippet);
            ActiveSnippet = snippet;
            ActiveSnippet.Tribe.ActiveSnippet = snippet;
            if (!LastInvokedSnippetsByTribeId.ContainsKey(snippet.Tribe.GetId())) 
            {
                LastInvokedSnippetsByTribeId.Add(snippet.Tribe.GetId(), snippet);
            }
            else
            {
                var lastInvokedSnippet = LastInvokedSnippetsByTribeId[snippet.Tribe.GetId()];
                // The tribe's previous snippet is destroyed before being replaced, unless it is
                // the very snippet being activated again, as happens after TriggerTribeComment
                // re-queues it.
                if (lastInvokedSnippet != null && lastInvokedSnippet != snippet) VMScriptableObject.DestroyImmediate(lastInvokedSnippet);
                LastInvokedSnippetsByTribeId[snippet.Tribe.GetId()] = snippet;
            }
            EventNonSerializedCommentSnippetActivationChanged?.Invoke(true);

            // Starts the tribe's clearing timer only when none exists, so a running timer is not
            // restarted by later snippets. The event is initialized with 150, ClearLastSnippet as
            // its callback and the tribe as its single parameter.
            if (!TimersPerTribe.ContainsKey(snippet.Tribe))
            {
                TimersPerTribe.Add(snippet.Tribe, PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(150, ClearLastSnippet, snippet.Tribe));
            }
            else 
            {
                if (TimersPerTribe[snippet.Tribe] == null) 
                {
                    TimersPerTribe[snippet.Tribe] = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(150, ClearLastSnippet, snippet.Tribe);
                }
            }
        }
        
        /// <summary>
        /// Timer callback that forgets the tribe's last snippet and its timer, ending the window in
        /// which TriggerTribeComment can re-show that snippet. A first parameter that is not a
        /// tribe is ignored.
        /// </summary>
        private void ClearLastSnippet(PCTimeTickBasedEvent timeTick) 
        {
            if (timeTick.Parameters[0] is PCCitizenTribe) 
            {
                var tribe = timeTick.Parameters[0] as PCCitizenTribe;
                if (tribe)
                {
                    LastInvokedSnippetsByTribeId.Remove(tribe.GetId());
                    TimersPerTribe.Remove(tribe);
                }
            }
        }

        /// <summary>
        /// Puts an interrupted snippet back at the front of the queue, clears it as active and
        /// restarts the comment timer; an already queued snippet is left alone. If four snippets
        /// are already queued the insert is dropped but the active snippet is still cleared.
        /// </summary>
        public void AddSnippetBackToQueue(PCCitizenLeadersCommentSnippet snippetInstance)
        {
            if (QueuedSnippets.Contains(snippetInstance) == false)
            {
                InsertToQueuedSnippets(0, snippetInstance);
                ClearActiveSnippet();
                CommentQueueTimer = 0.0f;
            }
        }

        private void AddToQueuedSnippets(PCCitizenLeadersCommentSnippet snippetInstance)
        {
            if (QueuedSnippets.Count >= QueuedSnippetsLimit)
            {
                //This should be already handled before since maximum number of snippets shouldn't be bigger than QueuedSnippetsLimit (4)
                return;
            }

            QueuedSnippets.Add(snippetInstance);
        }

        private void InsertToQueuedSnippets(int index, PCCitizenLeadersCommentSnippet snippetInstance)
        {
            if (QueuedSnippets.Count >= QueuedSnippetsLimit)
            {
                //This should be already handled before since maximum number of snippets shouldn't be bigger than QueuedSnippetsLimit (4)
                return;
            }

            // The index is clamped into the valid insert range: index 3 with one queued snippet
            // inserts at position 1, the end of the list.
            QueuedSnippets.Insert(Mathf.Clamp(index, 0, QueuedSnippets.Count), snippetInstance);
        }

        /// <summary>
        /// Clears both the manager's and the tribe's reference, then notifies listeners even if
        /// nothing was active.
        /// </summary>
        public void ClearActiveSnippet()
        {
            if (ActiveSnippet != null)
            {
                ActiveSnippet.Tribe.ActiveSnippet = null;
            }

            ActiveSnippet = null;
            EventNonSerializedCommentSnippetActivationChanged?.Invoke(false);
        }

        /// Local comment activation request (by condition type request recognized by CondtionManager notifications)

        private void RequestInstantCommentActivationByTribeConditions()
        {
            // Once every condition type is already waiting, adding more would change nothing.
            if (AreAllWaitingInstantRequestsByConditionTypes)
            {
                return;
            }

            // Queues the type of every tribe-targeted condition, since a tribe becoming active or
            // inactive can affect any of them.
            if (ConditionManager.ReadOnlyConditions.TryGetValue(PCCondition.ETarget.Tribe, out var dictionary))
            {
                foreach (var pair in dictionary)
                {
                    if (pair.Value == null)
                    {
                        continue;
                    }

                    Type conditionType = pair.Value.GetType();
                    if (WaitingInstantRequestsByConditionTypes.Contains(conditionType) == false)
                    {
                        WaitingInstantRequestsByConditionTypes.Add(conditionType);
                    }
                }
            }
        }
        /// <summary>
        /// Duplicates are skipped so each type appears once in the waiting list.
        /// </summary>
        private void RequestInstantCommentActivationByConditionType(params Type[] conditionTypes)
        {
            if (AreAllWaitingInstantRequestsByConditionTypes)
            {
                return;
            }

            foreach (Type conditionType in conditionTypes)
            {
                if (WaitingInstantRequestsByConditionTypes.Contains(conditionType) == false)
                {
                    WaitingInstantRequestsByConditionTypes.Add(conditionType);
                }
            }
        }

        /// <summary>
        /// Consumes every waiting type in one go and activates at most one instant comment chosen
        /// from the comments those types could affect.
        /// </summary>
        private void TryInvokeOneOfWaitingInstantRequestComment()
        {
            if (WaitingInstantRequestsByConditionTypes.Count <= 0)
            {
                return;
            }

            // When every condition type is waiting, the pool itself is passed instead of a
            // filtered copy; the selection reads it through its own sorted copy.
            List<PCCitizenLeaderCommentInstance> waitingCommentInstances = AvailableInstantComments;
            if (AreAllWaitingInstantRequestsByConditionTypes == false)
            {
                waitingCommentInstances = GetWaitingCommentInstances();
            }

            // Cleared whether or not a comment is found, so types that produced no comment are
            // forgotten until some event queues them again.
            WaitingInstantRequestsByConditionTypes.Clear();
            
            PCCitizenLeaderCommentInstance commentInstance = GetAvailableCommentAndDeleteAvailableButNotSelected(waitingCommentInstances);
            // A null result means no comment in the list passed its conditions.
            if (commentInstance && commentInstance.Instant)
            {
                RequestCommentActivation(commentInstance);
            }
        }

        private List<PCCitizenLeaderCommentInstance> GetWaitingCommentInstances()
        {
            List<PCCitizenLeaderCommentInstance> waitingCommentInstances = new List<PCCitizenLeaderCommentInstance>();
            for (int i = 0; i < AvailableInstantComments.Count; i++)
            {
                PCCitizenLeaderCommentInstance commentInstance = AvailableInstantComments[i];
                if (IsThereAnyWaitingInstantRequestWithConditionType(commentInstance))
                {
                    waitingCommentInstances.Add(commentInstance);
                }
            }

            return waitingCommentInstances;
        }
        
        /// <summary>
        /// Null entries log an error and count as not matching.
        /// </summary>
        private bool IsThereAnyWaitingInstantRequestWithConditionType(PCCitizenLeaderCommentInstance commentInstance)
        {
            if (commentInstance == null)
            {
                Debug.LogError("commentInstance is null");
                return false;
            }

            return commentInstance.HasAnyOfConditionType(WaitingInstantRequestsByConditionTypes);
        }

        /// Long interval comment activation request

        private void RequestIntervalCommentActivation()
        {
            // Interval comments are chosen from the whole interval pool with the same
            // lowest-priority-group, then random, rule as instant ones.
            PCCitizenLeaderCommentInstance commentInstance = GetAvailableCommentAndDeleteAvailableButNotSelected(AvailableIntervalComments);
            if (commentInstance && commentInstance.Instant == false)
            {
                RequestCommentActivation(commentInstance);
            }
        }

        /// Queued comment activation request

        private void RequestCommentFromQueue(bool debug = false)
        {
            if (QueuedComments.Count == 0)
            {
                return;
            }

            PCCitizenLeaderCommentInstance commentInstance = QueuedComments.First();
            // Conditions are checked again at this point, not only when the comment was queued,
            // and debug mode bypasses the result.
            if (commentInstance.CheckConditionsAndSetContext() || debug)
            {
                TryActivateCommentFromQueue(commentInstance);
                return;
            }

            QueuedComments.Remove(commentInstance);
            CommentsToReturn.Add(commentInstance);
            commentInstance.RunReturnTimer();
            RequestCommentFromQueue(debug);
        }

        /// <summary>
        /// Drops queued snippets whose source comment no longer passes, recursing until one passes
        /// or the queue is empty; the passing head goes to TryActivateSnippetFromQueue.
        /// </summary>
        private void RequestSnippetFromQueue()
        {
            if (QueuedSnippets.Count == 0)
            {
                return;
            }

            PCCitizenLeadersCommentSnippet snippet = QueuedSnippets.First();
            // CheckedResultWhileSetContext is tested first, so CheckConditions only runs when it
            // is true.
            if (snippet.SourceComment.CheckedResultWhileSetContext && snippet.SourceComment.CheckConditions())
            {
                TryActivateSnippetFromQueue(snippet);
                return;
            }

            QueuedSnippets.Remove(snippet);
            RequestSnippetFromQueue();
        }

        /// <summary>
        /// Returns true only when the comment was queued and activated. A queued comment is blocked
        /// while any snippet is queued or shown; it then stays queued and the object registers for
        /// updates so PCUpdate retries after the comment timer.
        /// </summary>
        public bool TryActivateCommentFromQueue(PCCitizenLeaderCommentInstance commentInstance)
        {
            if (QueuedComments.Contains(commentInstance)) 
            {
                //Want to check IsSnippetListEmpty because 2 snippet for example are shown where snippet is already removed from snippet queue but still active on UI
                if (QueuedSnippets.Count == 0 && ActiveSnippet == null)
                {
                    QueuedComments.Remove(commentInstance);
                    EventNonSerializedCommentQueueCountChanged?.Invoke();
                    ActivateComment(commentInstance);
                    return true;
                }

                CommentQueueTimerCheck(); //Checking the next comment after some delay.
            }
            return false;
        }

        /// <summary>
        /// Like TryActivateCommentFromQueue but blocked only by an active snippet, since the
        /// snippet being tried is itself in the queue.
        /// </summary>
        public bool TryActivateSnippetFromQueue(PCCitizenLeadersCommentSnippet snippet)
        {
            if (QueuedSnippets.Contains(snippet))
            {
                if (ActiveSnippet == null)
                {
                    QueuedSnippets.Remove(snippet);
                    ActivateSnippet(snippet);
                    return true;
                }
                
                SnippetQueueTimerCheck(); //Checking the next comment after some delay.
            }
            return false;
        }

        /// <summary>
        /// Turns a comment into snippets and schedules them, then handles its return timer and
        /// flags. With a triggering tribe, snippets are drawn only for that tribe and inserted
        /// ahead of untriggered queued snippets.
        /// </summary>
        private void ActivateComment(PCCitizenLeaderCommentInstance commentInstance, PCCitizenTribe triggeredByTribe = null)
        {

            List<PCCitizenLeadersCommentSnippet> newCommentSnippets = DrawSnippets(commentInstance, triggeredByTribe);
            // Captured before inserting so the first snippet of an idle queue is tried immediately
            // instead of waiting a full SecondsPerCommentSnippet.
            bool noSnippetsBefore = QueuedSnippets.Count == 0;

            foreach (PCCitizenLeadersCommentSnippet newSnippet in newCommentSnippets)
            {
                if (QueuedSnippets.Contains(newSnippet) == false)
                {
                    if (triggeredByTribe)
                    {
                        // FindLastIndex gives -1 when nothing is triggered, so the snippet goes to
                        // index 0; with a queue of triggered, triggered, untriggered it goes to
                        // index 2, behind the other triggered ones.
                        int lastTriggeredSnippetIndex = QueuedSnippets.FindLastIndex(s => s.Triggered) + 1;
                        InsertToQueuedSnippets(lastTriggeredSnippetIndex, newSnippet);
                    }
                    else
                    {
                        AddToQueuedSnippets(newSnippet);
                    }
                }
            }

            if (noSnippetsBefore)
            {
                SnippetQueueTimer = 0.0f;
                RequestSnippetFromQueue();
            }

            // Registration is needed when more than one snippet is queued, or when the idle
            // queue's single snippet was not shown by the immediate request.
            if (QueuedSnippets.Count > 1 || (noSnippetsBefore && QueuedSnippets.Count == 1))
            {
                SnippetQueueTimerCheck();
            }

            if (commentInstance.CanReturn)
            {
                /// If the comment can return to available pool: move it to Comments To Return list and run the timer
                CommentsToReturn.Add(commentInstance);
                commentInstance.RunReturnTimer();
            }

            // Set flags are applied before removals, so a flag named in both lists ends up
            // removed.
            foreach (string flag in commentInstance.SetFlagsList)
            {
                GameManager.FlagsController().AddCityFlag(CitizenLeadersCommentsFlagPrefix + flag);
            }

            foreach (string flag in commentInstance.RemoveFlagsList)
            {
                GameManager.FlagsController().RemoveCityFlag(CitizenLeadersCommentsFlagPrefix + flag);
            }
        }

        /// <summary>
        /// Debug requests skip removing the comment from its pool, so a debug-activated comment
        /// stays available.
        /// </summary>
        private void RequestCommentActivation(PCCitizenLeaderCommentInstance commentInstance, bool debug = false)
        {
            if (debug == false)
            {
                RemoveFromAvaiableList(commentInstance);
            }

            bool noCommentBefore = QueuedComments.Count == 0;
            if (QueuedComments.Count > 0)
            {
                if (commentInstance.Instant)
                {
                    /// If the new comment is instantized while one other comment is already in the queue: Set the new comment to be the one in the queue and return the old comment to available pool
                    PCCitizenLeaderCommentInstance oldCommentInstance = QueuedComments.First();
                    QueuedComments.Remove(oldCommentInstance);
                    // Now-or-never comments that lose their queue slot are discarded rather than
                    // returned.
                    if (oldCommentInstance.CommentAsset.Data.IsNowOrNever == false)
                    {
                        CommentsToReturn.Add(oldCommentInstance);
                        oldCommentInstance.RunReturnTimer();
                    }
                }
                else
                {
                    /// If the comment cant activate itself because of already active comment, we need to return it to available comments 
                    CommentsToReturn.Add(commentInstance);
                    commentInstance.RunReturnTimer();

                    return;
                }
            }

            // This is the only place that adds to QueuedComments, and a non-empty queue either
            // swaps its head or returns early, so the queue never holds more than one comment.
            QueuedComments.AddLast(commentInstance);
            EventNonSerializedCommentQueueCountChanged?.Invoke();
            // On a previously empty queue the comment is tried at once; if snippets are still
            // showing, TryActivateCommentFromQueue registers for updates instead.
            if (noCommentBefore)
            {
                CommentQueueTimer = 0.0f;
                RequestCommentFromQueue(debug);
            }

            // Covers the case where the immediate attempt left the comment in the queue.
            if (QueuedComments.Count > 1 || (noCommentBefore && QueuedComments.Count == 1))
            {
                CommentQueueTimerCheck();
            }
        }

        /// <summary>
        /// The pool is chosen by the Instant flag, so a comment is removed only from its own pool;
        /// List.Remove on an absent comment does nothing.
        /// </summary>
        private void RemoveFromAvaiableList(PCCitizenLeaderCommentInstance commentInstance)
        {
            if (commentInstance.Instant)
            {
                AvailableInstantComments.Remove(commentInstance);
            }
            else
            {
                AvailableIntervalComments.Remove(commentInstance);
            }
        }

        /// <summary>
        /// Returned instant comments also queue their own condition types, so they are considered
        /// on the next waiting-request check without waiting for an event. A comment already in its
        /// pool is not added twice.
        /// </summary>
        public void RequestCommentReturn(PCCitizenLeaderCommentInstance commentToReturn)
        {
            CommentsToReturn.Remove(commentToReturn);
            if (commentToReturn.Instant && (AvailableInstantComments.Contains(commentToReturn) == false))
            {
                AvailableInstantComments.Add(commentToReturn);
                RequestInstantCommentActivationByConditionType(commentToReturn.ConditionTypes().ToArray());
            }
            else if (commentToReturn.Instant == false && (AvailableIntervalComments.Contains(commentToReturn) == false))
            {
                AvailableIntervalComments.Add(commentToReturn);
            }
        }
        /// Remote comment activation request (by conditionManager requests from other managers / classes which are different than conditions [flags, skills])

        public void HideCommentAndTriggerNextFromQueue()
        {
            // Setting both timers to their thresholds lets the next PCUpdate fire whichever
            // request its guards allow, without further waiting; ActiveSnippet itself is not
            // cleared here.
            SnippetQueueTimer = Defaults.SecondsPerCommentSnippet;
            CommentQueueTimer = Defaults.MinSecondsBetweenComments;
        }

        /// <summary>
        /// Lets a tribe speak on demand, doing nothing while a snippet is active. If the tribe
        /// still has an untriggered last snippet, it is re-queued as triggered and its clearing
        /// timer is disposed; otherwise a random eligible comment is activated for this tribe
        /// alone.
        /// </summary>
        public void TriggerTribeComment(PCCitizenTribe tribe)
        {
            if (ActiveSnippet != null) 
            {
                return;
            }

            if (LastInvokedSnippetsByTribeId.TryGetValue(tribe.GetId(), out var lastSnippet) && !lastSnippet.Triggered)
            {
                if (QueuedSnippets.Contains(lastSnippet)) 
                {
                    return;
                }
                // A triggered snippet is skipped by telemetry and ordered among the triggered
                // snippets in the queue.
                lastSnippet.SetTriggerState(true);
                int lastTriggeredSnippetIndex = QueuedSnippets.FindLastIndex(s => s.Triggered) + 1;
                InsertToQueuedSnippets(lastTriggeredSnippetIndex, lastSnippet);
                RequestSnippetFromQueue();
                // The timer is disposed here, so ClearLastSnippet will not run for it; because the
                // stored snippet is now triggered, a later call for this tribe takes the other
                // branch.
                if (TimersPerTribe[tribe]) 
                {
                    TimersPerTribe[tribe].Unregister(ClearLastSnippet, disposeAfter: true);
                    TimersPerTribe[tribe].Dispose();
                    TimersPerTribe.Remove(tribe);
                }
            }
            else 
            {
                bool CanTriggerComment(PCCitizenLeaderCommentInstance comment)
                {
                    // Only returnable comments with at least one snippet qualify, and the
                    // condition check runs last, so it is skipped for the rest.
                    bool precondition = comment.CanReturn && comment.NumberOfSnippets > 0;
                    return precondition && comment.CheckConditionsAndSetContext();
                }

                List<PCCitizenLeaderCommentInstance> waitingCommentInstances = AvailableInstantComments.Where(CanTriggerComment).ToList();
                waitingCommentInstances.AddRange(AvailableIntervalComments.Where(CanTriggerComment).ToList());

                // When nothing qualifies, one random comment from CommentsToReturn has its return
                // time forced and is tested like the others.
                if (!waitingCommentInstances.Any() && CommentsToReturn.Any()) 
                {
                    var comment = CommentsToReturn.GetRandomElement();
                    comment.ForceReturnTimeReached();
                    if (CanTriggerComment(comment))
                    {
                        waitingCommentInstances.Add(comment);
                    }
                }

                if (waitingCommentInstances.Any())
                {
                    // Tribe-triggered selection ignores priority and picks uniformly among
                    // qualifying comments; the chosen comment is not removed from its pool here.
                    PCCitizenLeaderCommentInstance commentInstance = waitingCommentInstances.GetRandomElement();
                    ActivateComment(commentInstance, tribe);
                }
            }
        }

        /// <summary>
        /// Picks one comment at random from the best passing priority group; the other passing
        /// comments of that group that are now-or-never lose their chance and are removed from
        /// their pools. Returns null when nothing passes.
        /// </summary>
        private PCCitizenLeaderCommentInstance GetAvailableCommentAndDeleteAvailableButNotSelected(List<PCCitizenLeaderCommentInstance> targetList)
        {
            List<PCCitizenLeaderCommentInstance> commentsSortedByPriority = GetAvailableCommentsSortedByPriority(targetList);
            if (commentsSortedByPriority.IsNullOrEmpty() == false)
            {
                PCCitizenLeaderCommentInstance selectedComment = commentsSortedByPriority[UnityEngine.Random.Range(0, commentsSortedByPriority.Count)];
                commentsSortedByPriority.Remove(selectedComment);
                RemoveCommentsWithNowOrNeverFlag(commentsSortedByPriority);
                return selectedComment;
            }

            return null;
        }

        private void RemoveCommentsWithNowOrNeverFlag(List<PCCitizenLeaderCommentInstance> comments)
        {
            for (int i = 0; i < comments.Count; i++)
            {
                if (comments[i].CommentAsset.Data.IsNowOrNever)
                {
                    RemoveFromAvaiableList(comments[i]);
                }
            }
        }

        /// <summary>
        /// Groups by Priority in ascending order, so the lowest value with any passing comment
        /// wins: with priority 1 all failing and priority 2 partly passing, only the passing
        /// priority-2 comments are returned. Conditions of the chosen group are evaluated twice,
        /// once to find the group and once to filter it.
        /// </summary>
        private List<PCCitizenLeaderCommentInstance> GetAvailableCommentsSortedByPriority(List<PCCitizenLeaderCommentInstance> targetList)
        {
            var commentsSortedByPriority = targetList.GroupBy(a => a.Priority).OrderBy(a => a.Key).FirstOrDefault(g => g.Any(c => c.CheckConditionsAndSetContext()));
            if (commentsSortedByPriority.IsNullOrEmpty() == false)
            {
                return commentsSortedByPriority.Where(c => c.CheckConditionsAndSetContext()).Select(c => c).ToList();
            }

            return null;
        }

        /// <summary>
        /// Fills the comment's snippet budget in three passes, condition targets, skills, then
        /// ideology, over all active tribes with a leader or only the triggering tribe. Each pass
        /// takes used tribes out of tribesRange, so a tribe yields at most one snippet per
        /// activation.
        /// </summary>
        private List<PCCitizenLeadersCommentSnippet> DrawSnippets(PCCitizenLeaderCommentInstance activatedComment, PCCitizenTribe triggeredByTribe = null)
        {
            bool triggeredByTribeIsNotNull = triggeredByTribe != null;

            List<PCCitizenLeadersCommentSnippet> snippetsToShow = new List<PCCitizenLeadersCommentSnippet>();
            int numberOfSnippetsLeft = activatedComment.NumberOfSnippets;

            ///Draw [Condition Description] part
            List<PCCitizenTribe> tribesRange = triggeredByTribe == null ? CitizenManager.GetActiveTribes().Where(tribe => tribe.TribeLeader).ToList() : new List<PCCitizenTribe>() { triggeredByTribe };
            if (numberOfSnippetsLeft > 0)
            {
                snippetsToShow.AddRange(DrawByConditionTargets(activatedComment, ref numberOfSnippetsLeft, tribesRange, triggeredByTribeIsNotNull));
            }

            ///Draw [Skill] part
            if (numberOfSnippetsLeft > 0)
            {
                snippetsToShow.AddRange(DrawBySkill(activatedComment, ref numberOfSnippetsLeft, tribesRange, triggeredByTribeIsNotNull));
            }

            // The ideology pass only runs when the first two passes left part of the budget
            // unfilled.
            if (numberOfSnippetsLeft <= 0)
            {
                return snippetsToShow;
            }

            List<EIdeologyCombinationType> ideologyCombinationTypesToPickFrom = IdeologyCombinationTypeForPresentedKeys(activatedComment);
            snippetsToShow.AddRange(DrawIdeologySnippets(activatedComment, ref numberOfSnippetsLeft, tribesRange, ideologyCombinationTypesToPickFrom, triggeredByTribeIsNotNull));
            return snippetsToShow;
        }

        /// <summary>
        /// Starts from every combination type except None and drops each one whose localization key
        /// is empty on this comment, so only combinations with text can be drawn.
        /// </summary>
        private List<EIdeologyCombinationType> IdeologyCombinationTypeForPresentedKeys(PCCitizenLeaderCommentInstance comment)
        {
            var ideologyCombinationTypeForPresentedKeysList = ((EIdeologyCombinationType[])Enum.GetValues(typeof(EIdeologyCombinationType))).ToList();
            ideologyCombinationTypeForPresentedKeysList.Remove(EIdeologyCombinationType.None);

            if (comment.CommentAsset.Data.OldWorldAutocracyKey.IsNullOrEmpty())
            {
                ideologyCombinationTypeForPresentedKeysList.Remove(EIdeologyCombinationType.OldWorldAutocracy);
            }
            if (comment.CommentAsset.Data.NewWorldAutocracyKey.IsNullOrEmpty())
            {
                ideologyCombinationTypeForPresentedKeysList.Remove(EIdeologyCombinationType.NewWorldAutocracy);
            }
            if (comment.CommentAsset.Data.OldWorldLibertyKey.IsNullOrEmpty())
            {
                ideologyCombinationTypeForPresentedKeysList.Remove(EIdeologyCombinationType.OldWorldLiberty);
            }
            if (comment.CommentAsset.Data.NewWorldLibertyKey.IsNullOrEmpty())
            {
                ideologyCombinationTypeForPresentedKeysList.Remove(EIdeologyCombinationType.NewWorldLiberty);
            }

            return ideologyCombinationTypeForPresentedKeysList;
        }

        /// <summary>
        /// Reads the comment's last condition results, keyed "C1", "C2" and so on by description
        /// position, to find tribe-targeted conditions that passed.
        /// </summary>
        private List<PCCitizenLeadersCommentSnippet> DrawByConditionTargets(PCCitizenLeaderCommentInstance activatedComment, ref int numberOfSnippetsLeft, List<PCCitizenTribe> tribesRange, bool triggered = false)
        {
            List<PCCitizenLeadersCommentSnippet> snippetsList = new List<PCCitizenLeadersCommentSnippet>();
            var conditionResults = activatedComment.GetLastCheckResults();
            if (conditionResults.IsNullOrEmpty())
            {
                return snippetsList;
            }

            List<PCCitizenTribe> tribesToShow = new List<PCCitizenTribe>();

            IReadOnlyList<PCConditionDescription> conditionDescriptions = activatedComment.CommentAsset.ConditionDescriptionsReadOnly;
            for (var index = 0; index < conditionDescriptions.Count; index++)
            {
                if (conditionDescriptions.ElementAt(index).Target == PCCondition.ETarget.Tribe)
                {
                    // A missing key or a non-bool value counts as failed.
                    bool conditionResult = conditionResults.TryGetValue("C" + (index + 1), out object valueObj) ? valueObj is bool && (bool)valueObj : false;
                    if (conditionResult)
                    {
                        int targetId = conditionDescriptions.ElementAt(index).TargetId;
                        PCCitizenTribe targetTribe = activatedComment.GetTribe(targetId);
                        if (targetTribe == null)
                        {
                            continue;
                        }

                        // A tribe counts once even if several passing conditions target it, and
                        // only while it is still in range; it leaves the range so later passes
                        // skip it.
                        if (tribesRange.Contains(targetTribe) && !tribesToShow.Contains(targetTribe))
                        {
                            tribesToShow.Add(targetTribe);
                            tribesRange.Remove(targetTribe);
                        }
                    }
                }
            }



            // Snippet ids follow the order in tribesToShow, not the description's TargetId: if
            // only "C3" passes and its TargetId is 2, the tribe from GetTribe(2) becomes
            // tribesToShow[0] and gets the snippet for target id 1.
            for (int i = 0; i < tribesToShow.Count; i++)
            {
                int tribeTargetId = i + 1;
                string translation = activatedComment.GetSnippetByConditionTargetId(tribeTargetId, out PCConditionalKey conditionalKeyUsed, tribesToShow[i].TribeLeader);
                if (translation.IsNullOrEmpty() == false)
                {
                    AddSnippetToShow(snippetsList, activatedComment, tribesToShow[i], translation, triggered, "ConditionTargetId: " + tribeTargetId);

                    numberOfSnippetsLeft--;
                }
                else
                {
                    // A tribe with no text for its target id goes back into the range for the
                    // skill and ideology passes.
                    tribesRange.Add(tribesToShow[i]);
                }
            }

            return snippetsList;
        }

        /// <summary>
        /// For each skill key, the first tribe in range that has that skill and yields non-empty
        /// text gets a snippet and leaves the range; the pass stops once the budget is used up.
        /// </summary>
        private List<PCCitizenLeadersCommentSnippet> DrawBySkill(PCCitizenLeaderCommentInstance activatedComment, ref int numberOfSnippetsLeft, List<PCCitizenTribe> tribesRange, bool triggered = false)
        {
            List<PCCitizenLeadersCommentSnippet> snippetsList = new List<PCCitizenLeadersCommentSnippet>();

            IReadOnlyDictionary<string, string> skillKeyVSSkillIDs = activatedComment.GetNotEmptySkillKeysVsSkillId();
            if (skillKeyVSSkillIDs != null)
            {
                foreach (string skillTargetId in skillKeyVSSkillIDs.Keys)
                {
                    if (numberOfSnippetsLeft <= 0)
                    {
                        break;
                    }

                    string skillID = skillKeyVSSkillIDs[skillTargetId];
                    for (int i = 0; i < tribesRange.Count; i++)
                    {
                        if (tribesRange[i].GetSkill(skillTargetId) != null)
                        {
                            // The text depends on the skill ID mapped from the key, the tribe's
                            // leader and the comment; a tribe whose text is empty stays in range.
                            string translation = ConditionalKeysManager.NextTranslationForLeaderCommentFromId(skillID, out PCConditionalKey conditionalKeyUsed, tribesRange[i].TribeLeader, activatedComment);
                            if (translation.IsNullOrEmpty() == false)
                            {
                                AddSnippetToShow(snippetsList, activatedComment, tribesRange[i], translation, triggered, "SkillTargetId: " + skillTargetId);

                                numberOfSnippetsLeft--;
                                // Removing inside the loop is harmless because the break leaves it
                                // immediately.
                                tribesRange.Remove(tribesRange[i]);

                                break;
                            }
                        }
                    }
                }
            }

            return snippetsList;
        }

        /// <summary>
        /// Draws up to the remaining budget by sampling ideology combination types without
        /// replacement and matching each to a random tribe in range that holds that combination.
        /// </summary>
        private List<PCCitizenLeadersCommentSnippet> DrawIdeologySnippets(PCCitizenLeaderCommentInstance activatedComment, ref int numberOfSnippetsLeft, List<PCCitizenTribe> tribesRange, List<EIdeologyCombinationType> ideologyCombinationsRange, bool triggered = false)
        {
            List<PCCitizenLeadersCommentSnippet> snippetsList = new List<PCCitizenLeadersCommentSnippet>();
            if (ideologyCombinationsRange.Count == 0)
            {
                return snippetsList; //Rare situation when condition workaround failed - | case no tribes remain for picking an ideology combination
            }

            for (int i = 0; i < numberOfSnippetsLeft; i++)
            {
                EIdeologyCombinationType selectedIdeologyCombinationType = EIdeologyCombinationType.None;
                PCCitizenTribe selectedTribe = null;
                // Keeps drawing types until one matches a tribe; each drawn type is consumed even
                // when no tribe matches, and the loop also stops when types run out.
                while (selectedTribe == null || selectedIdeologyCombinationType == EIdeologyCombinationType.None)
                {
                    if (ideologyCombinationsRange.Count == 0)
                    {
                        break;
                    }

                    selectedIdeologyCombinationType = ideologyCombinationsRange.GetRandomElement();
                    ideologyCombinationsRange.Remove(selectedIdeologyCombinationType);
                    if (tribesRange.Count != 0)
                    {
                        selectedTribe = tribesRange.Where(tribe => tribe.TribeIdeologyManager.IdeologyCombination == selectedIdeologyCombinationType).GetRandomElement();

                        // This exit can happen even when the last drawn type found no tribe; the
                        // check after the loop then skips the snippet.
                        if (ideologyCombinationsRange.Count <= 0)
                        {
                            break;
                        }
                    }
                }

                if (selectedIdeologyCombinationType != EIdeologyCombinationType.None && selectedTribe != null)
                {
                    tribesRange.Remove(selectedTribe); //Tribe is removed form the range whether the translation is null or non null

                    string translation = activatedComment.GetSnippetByIdeologyCombinationType(selectedIdeologyCombinationType, out PCConditionalKey conditionalKeyUsed, selectedTribe.TribeLeader, selectedTribe.HasRadicalIdeologyCombination);
                    if (translation.IsNullOrEmpty() == false)
                    {
                        AddSnippetToShow(snippetsList, activatedComment, selectedTribe, translation, triggered, "IdeologyCombinationType: " + selectedIdeologyCombinationType.ToString());
                    }
                }

                // The outer loop ends early once either range is exhausted.
                if (ideologyCombinationsRange.Count == 0 || tribesRange.Count == 0)
                {
                    break;
                }
            }

            // Only snippets actually made reduce the budget, so a match whose text is empty leaves
            // its slot unused.
            numberOfSnippetsLeft -= snippetsList.Count;

            return snippetsList;
        }

        /// <summary>
        /// Creates the snippet with the comment as factory context and names it with the comment ID
        /// followed by the pass that produced it in brackets.
        /// </summary>
        private void AddSnippetToShow(List<PCCitizenLeadersCommentSnippet> targetSnippetsToShowList, PCCitizenLeaderCommentInstance activatedComment, PCCitizenTribe tribeContext, string snippetText, bool triggered, string sourceString)
        {
            PCCitizenLeadersCommentSnippet commentSnippet = GenericFactory.Create<PCCitizenLeadersCommentSnippet>(activatedComment);
            commentSnippet.Initialize(tribeContext, snippetText, triggered, activatedComment);
            commentSnippet.name = activatedComment.CommentAsset.Data.ID + "[" + sourceString + "]";
            targetSnippetsToShowList.Add(commentSnippet);
        }

        /// <summary>
        /// The update unregister runs regardless of CanExecuteOnDestroyMethod; unregistering from
        /// ticks and removing callbacks only happen when it returns true. Afterwards every
        /// collection and both events are cleared and nulled.
        /// </summary>
        public override void OnDestroy()
        {
            if (UpdateController && IsRegisteredAsUpdatable)
            {
                UpdateController.UnregisterRuntimeUpdatable(this);
            }

            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                TimeManager.UnregisterClient(this);
                ClearCallbacks();
            }

            base.OnDestroy();

            EventNonSerializedCommentSnippetActivationChanged = null;
            EventNonSerializedCommentQueueCountChanged = null;
            CommentsByID?.Clear();
            CommentsByID = null;
            LastInvokedSnippetsByTribeId?.Clear();
            LastInvokedSnippetsByTribeId = null;
            TimersPerTribe?.Clear();
            TimersPerTribe = null;
            AvailableInstantComments?.Clear();
            AvailableInstantComments = null;
            AvailableIntervalComments?.Clear();
            AvailableIntervalComments = null;
            CommentsToReturn?.Clear();
            CommentsToReturn = null;
            QueuedComments?.Clear();
            QueuedComments = null;
            LastComment = null;
            QueuedSnippets?.Clear();
            QueuedSnippets = null;
            ActiveSnippet = null;
            WaitingInstantRequestsByConditionTypes?.Clear();
            WaitingInstantRequestsByConditionTypes = null;
            CommentsRecorder = null;
        }

        /// Callbacks

        private void AddCallbacks()
        {
            // Every handler subscribed here only queues condition types; the actual choice of a
            // comment happens later in OnTick.
            GameEventsManager.GetState().FlagsController.EventFlagChanged += OnTargetFlagChanged;
            CitizenManager.GetState().Tribes.ForEach(tribe => { tribe.EventCitizenCountChanged += OnTribeCitizensChanged; });
            CitizenManager.GetState().Tribes.ForEach(tribe => { tribe.TribeSkills.EventSkillsChanged += OnTribeSkillChanged; });
            CitizenTribeRelationManager.EventRelationsChanged += OnTribeRelationChanged;
            CitizenManager.GetState().EventCitizenStatusChanged += OnTribeCitizenStatusChanged;
            CitizenManager.GetState().EventTribeActiveStatusChanged += OnTribeActiveStateChanged;
            ResourceManager.GetState().ResourceValueChanged += OnResourceAmountChanged;
            BuildingManager.GetState().EventBuildingInstanceCreated += OnBuildingInstanceCreated;
            LawManager.GetState().EventLawEstablished += OnLawEstablished;
            TechTreeManager.GetState().EventPerkUnlocked += OnTechTreePerkUnlocked;

            if (GameEventsManager)
            {
                GameEventsManager.GetState().EventGameEventCommentActivation += OnGameEventActivated;
            }
        }

        private void ClearCallbacks()
        {
            if (GameEventsManager)
            {
                GameEventsManager.GetState().FlagsController.EventFlagChanged -= OnTargetFlagChanged;
            }

            if (CitizenManager.GetState().Tribes != null)
            {
                CitizenManager.GetState().Tribes.ForEach(tribe => { tribe.EventCitizenCountChanged -= OnTribeCitizensChanged; });
                CitizenManager.GetState().Tribes.ForEach(tribe => { tribe.TribeSkills.EventSkillsChanged -= OnTribeSkillChanged; });
            }
            CitizenTribeRelationManager.EventRelationsChanged -= OnTribeRelationChanged;
            CitizenManager.GetState().EventCitizenStatusChanged -= OnTribeCitizenStatusChanged;
            CitizenManager.GetState().EventTribeActiveStatusChanged -= OnTribeActiveStateChanged;
            ResourceManager.GetState().ResourceValueChanged -= OnResourceAmountChanged;
            BuildingManager.GetState().EventBuildingInstanceCreated -= OnBuildingInstanceCreated;
            LawManager.GetState().EventLawEstablished -= OnLawEstablished;
            TechTreeManager.GetState().EventPerkUnlocked -= OnTechTreePerkUnlocked;

            if (GameEventsManager)
            {
                GameEventsManager.GetState().EventGameEventCommentActivation -= OnGameEventActivated;
            }
        }

        /// <summary>
        /// Each handler maps one kind of game change to the condition types it could affect; types
        /// queued by several handlers are deduplicated.
        /// </summary>
        private void OnLawEstablished(PC.Laws.PCLaw law)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasLaw));
        }

        private void OnTechTreePerkUnlocked(PC.TechTree.PCTechTreePerk perk)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityBuildingIsAvailableToBuild), typeof(PCConditionCityBuildingIsAvailableToUnlock));
        }

        private void OnTargetFlagChanged(object target, string flag)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasFlag), typeof(PCConditionTribeHasFlag), typeof(PCConditionLeaderHasFlag));
        }

        /// <summary>
        /// Also queues PCConditionTribeHasNeed, as OnTribeCitizenStatusChanged does.
        /// </summary>
        private void OnTribeCitizensChanged(PCCitizenTribe tribe)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasCitizens), typeof(PCConditionTribeHasCitizens));
            RequestInstantCommentActivationByConditionType(typeof(PCConditionTribeHasNeed));
        }

        private void OnTribeIdeologyChanged(PCCitizenTribe tribe)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionTribeHasIdeology));
        }

        private void OnTribeSkillChanged(PCCitizenTribe tribe)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionTribeHasSkill));
        }

        private void OnTribeRelationChanged()
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionTribeHasRelation));
        }

        private void OnTribeCitizenStatusChanged(PCCitizenTribe tribe)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasStatus), typeof(PCConditionTribeHasStatus));
            RequestInstantCommentActivationByConditionType(typeof(PCConditionTribeHasNeed));
        }

        /// <summary>
        /// A tribe joining or leaving affects the city's tribe count and every tribe-targeted
        /// condition, so both are queued.
        /// </summary>
        private void OnTribeActiveStateChanged(PCCitizenTribe tribe)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasTribes));
            RequestInstantCommentActivationByTribeConditions();
        }

        private void OnResourceAmountChanged(PCResource resource)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasResource), typeof(PCConditionCityBuildingIsAvailableToBuild));
        }

        private void OnBuildingInstanceCreated(PCBuildingInstance buildingInstance)
        {
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasBuilding), typeof(PCConditionClusterHasBuilding));
        }

        private void OnGameEventActivated(PC.GameEvents.PCGameEventInstance eventInstance)
        {
            // Queues the same flag condition types as a flag change.
            RequestInstantCommentActivationByConditionType(typeof(PCConditionCityHasFlag), typeof(PCConditionTribeHasFlag), typeof(PCConditionLeaderHasFlag));
        }

        /// Debug


        public void DEBUG_ActivateRandomComment(out string message)
        {
            // Picks from all admitted comments regardless of pool; the debug path skips pool
            // removal and lets the queue head through even if its conditions fail.
            PCCitizenLeaderCommentInstance commentInstance = CommentsByID.Values.GetRandomElement();
            if (commentInstance)
            {
                RequestCommentActivation(commentInstance, debug: true);
                message = $"ActivateRandomComment: Random comment '{commentInstance.ID}' requested!";
            }
            else
            {
                message = "ActivateRandomComment: Failed!";
            }
        }

        public bool DEBUG_ActivateComment(string commentID)
        {
            // Returns false only when the ID is unknown.
            if (CommentsByID.TryGetValue(commentID, out var commentInstance))
            {
                RequestCommentActivation(commentInstance, debug: true);
                Debug.Log("DEBUG: Comment " + commentID + " requested!");
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        /// VMSerializable Callback setup functions

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // Registration with UpdateController waits for EventGameLoaded, when OnGameLoaded
            // re-registers if the saved flag says so.
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        private void OnGameLoaded()
        {
            // Unsubscribes itself so it runs once per load.
            GameManager.EventGameLoaded -= OnGameLoaded;
            if (IsRegisteredAsUpdatable)
            {
                UpdateController.RegisterRuntimeUpdatable(this);
            }
        }

        /// Debug

        public string GetDebugCommentsListCountState()
        {
            return $"AvailableInterval:[{AvailableIntervalComments.Count}]\n" +
                    $"AvailableInstant:[{AvailableInstantComments.Count}]\n" +
                    $"CommentsToReturn:[{CommentsToReturn.Count}]";
        }
        public int GetTicksLeftToIntervalComments()
        {
            // Counts down to zero; the interval comment is requested on the tick after it reaches
            // zero.
            return TicksPerIntervalComments - CurrentTick;
        }

        public string GetTimeLeftToComments() 
        {
            // Shows "-" when not registered; the suffixes explain why the comment timer is not
            // advancing.
            string reasons = IsRegisteredAsUpdatable ? (Defaults.MinSecondsBetweenComments - CommentQueueTimer).ToString() : "-";
            if (QueuedSnippets.Count > 0)
            {
                reasons += " is freezed by QueuedSnippets";
            }
            if (ActiveSnippet != null)
            {
                reasons += " is freezed by ActiveSnippet";
            }
            return reasons;
        }

        public string GetTimeLeftToSnippet()
        {
            if (IsRegisteredAsUpdatable == false)
            {
                return "-";
            }
            // Uses the shared registration flag, so it can show a value while only the comment
            // timer is running.
            return (Defaults.SecondsPerCommentSnippet - SnippetQueueTimer).ToString();
        }

        public string GetQueuedCommentsDebugString()
        {
            string queuedCommentsDebugString = "";
            if (QueuedComments.Count == 0)
            {
                return "> \n";
            }

            foreach (var queuedComment in QueuedComments)
            {
                queuedCommentsDebugString += ">     " + CommentToDebugString(queuedComment);
                queuedCommentsDebugString += "\n";
            }

            return queuedCommentsDebugString;
        }

        public string GetQueuedSnippetsDebugString()
        {
            string queuedSnippetsDebugString = "";
            if (QueuedSnippets.Count == 0)
            {
                return "> \n";
            }

            for (int i = 0; i < QueuedSnippets.Count; i++)
            {
                // Lists each snippet with its index and the speaking leader's name.
                queuedSnippetsDebugString += $">     {i}. {QueuedSnippets[i].Tribe.TribeLeader.Name}: {QueuedSnippets[i].Text}";
                queuedSnippetsDebugString += "\n";
            }

            return queuedSnippetsDebugString;
        }

        public string LastCommentDebugString()
        {
            return CommentToDebugString(LastComment);
        }

        /// <summary>
        /// Null-safe, so LastCommentDebugString works before any snippet has been shown.
        /// </summary>
        private static string CommentToDebugString(PCCitizenLeaderCommentInstance comment)
        {
            if (comment == null)
            {
                return "null";
            }

            return comment.CommentToDebugString();
        }

        /// Telemetry
        public void CallLeaderCommentDisplayedEventInTelemetry(PCCitizenLeadersCommentSnippet snippet)
        {
            // Triggered snippets are not reported, and nothing is sent before the telemetry host
            // has initialized.
            if (TelemetryManager.HostIsInitialized == false || snippet.Triggered)
            {
                return;
            }

            var parameters = new
            {
                gameTime = TelemetryManager.Telemetry_Daytime,
                leader_comment_id = snippet.SourceComment.ID,
                faction_id = snippet.Tribe.GetId(),
                leader_id = snippet.Tribe.TribeLeader.GetId(),
                tick = TimeManager.CurrentTick,
            };

            TelemetryManager.TrySetEvent("leader_comment_displayed", parameters);
        }
    }
}
