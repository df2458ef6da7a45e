/*
 * Holds the runtime state of one derelict module attached to a structure: its sheet data, a
 * one-way progression state, access and deconstruction locks, keys, an optional token and an
 * optional point of interest. Initialize must run first. It binds the data instance by ID, derives
 * the lock flags from that data, and moves the state to Seen either at once or when the structure
 * is first revealed. Each accepted state change uncovers deposit resources, notifies the
 * building's derelict module controller and raises an event. Resource changes go through that
 * controller and are not stored here.
 */
using PC.Citizens;
using PC.Logistics;
using PC.Tokens;
using Sirenix.OdinInspector;
using System.Collections.Generic;
using System;
using PC.TechTree;
using UnityEngine;
using IXRANEX;
using Zenject;
using Visibility = PC.TerrainGrid.PCTerrainGridTileVisibilityController.Visibility;

namespace PC.Buildings
{
    public class PCBuildingDerelictModule : VMSerializableScriptableObject
    {
	    [Inject]
	    PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
	    
	    [Inject]
	    PCTechTreeManager TechTreeManager;

	    [Inject] 
	    PCResourceSet.Factory ResourceSetFactory;
	    
	    [Inject]
	    PC.GameEvents.PCGameEventsManager GameEventsManager;
	    
	    [Inject]
	    PCResourceManager ResourceManager;
	    
	    [Inject]
	    PCCitizenManager CitizenManager;
	    
	    [Inject]
	    PCTokensManager TokensManager;
	    
	    [Inject]
	    PCDefaults Defaults;
	    
	    [SerializeField]
	    PCBuildingDerelictModuleDataInstance _DataInstance;
	    
	    
	    
	    /// <summary>
	    /// When true, the repeatable event no longer counts as pending and
	    /// PotentialApproachResource reads as null.
	    /// </summary>
	    public bool IsRepeatableEventDone;
	    [SerializeField]
	    PCResource _PotentialApproachResource;
	    [SerializeField]
	    string _ExtraRepeatableEvent;
	    [SerializeField]
	    public bool WasApproached;
	    [SerializeField]
	    PCResourceSet _EncounterResourceSet;
	    public PC.Actors.PCActorInstance EncounterActor;
	    public string TraveletsTribeId = "";
	    [SerializeField]
	    bool IncidentActivated;
	    public bool IsUsedByRequest;
	    /// <summary>
	    /// Declared order matters: the CurrentState setter accepts only values greater than the
	    /// current one, so a module moves through Initial, Transmission, Seen and Scavenged and
	    /// never goes back.
	    /// </summary>
	    public enum State
	    {
		    Initial,
		    Transmission,
		    Seen,
		    Scavenged
	    }
	    [SerializeField]
	    State _CurrentState;
	    
	    // ================================
	    #region //GETTERS
	    // ================================
	    public PCBuildingDerelictModuleDataInstance DataInstance => _DataInstance;
	    /// <summary>
	    /// A non-empty ExtraRepeatableEvent overrides the repeatable event from the asset data.
	    /// </summary>
	    public string GetRepeatableEvent => ExtensionMethods.IsNullOrEmpty(ExtraRepeatableEvent) ? DataInstance.Asset.Data.RepeatableEvent : ExtraRepeatableEvent ;
	    [field: SerializeField]
	    public bool IsLocked { get; private set; }
	    [field: SerializeField]
	    public PCStructureInstance RelatedStructureInstance { get; private set; }
	    [field: SerializeField]
	    public PCPointOfInterestInstance PointOfInterestInstance { get; private set; }
	    public PCResource PotentialApproachResource
	    {
		    // Once the repeatable event is done, the approach resource reads as null while the
		    // stored value is kept.
		    get => IsRepeatableEventDone ? null : _PotentialApproachResource;
		    set => _PotentialApproachResource = value;
	    }
	    public string ExtraRepeatableEvent
	    {
		    get => _ExtraRepeatableEvent;
		    // A non-empty override reopens the repeatable event. Clearing it marks the event done
		    // only when the asset has no repeatable event of its own; otherwise the done flag is
		    // left as it was.
		    set
		    {
			    _ExtraRepeatableEvent = value;
			    if (ExtensionMethods.IsNullOrEmpty(_ExtraRepeatableEvent) == false)
			    {
				    IsRepeatableEventDone = false;
			    }
			    else if (ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.RepeatableEvent))
			    {
				    IsRepeatableEventDone = true;
			    }
		    }
	    }
	    public event Action<PCBuildingDerelictModule> EventNonSerializedStateChanged;
	    public event Action<PCBuildingDerelictModule> EventNonSerializedDisappeared;
	    public PCResourceSet EncounterResourceSet => _EncounterResourceSet;
	    [field: SerializeField]
	    public bool KeyLock { get; private set; }
	    [field: SerializeField]
	    public bool DeconstructionKeyLock { get; private set; }
	    [field: SerializeField]
	    public PCToken AvailableToken { get; private set; }
	    [field: SerializeField]
	    public int NoNameCitizenIndex { get; private set; }
	    public bool DeconstructionKeyReady
	    {
		    get
		    {
			    var resource = ResourceManager.GetResource(DataInstance.Asset.Data.DeconstructKey);
			    // Yields true when the key ID finds no resource, so a missing key never blocks;
			    // otherwise it needs an unreserved amount above zero.
			    return resource == false || resource.GetResourceValueWithoutReserved() > 0;
		    }
	    }
	    [field: SerializeField]
	    public bool HasDeconstructionSkillLock { get; private set; }
	    [field: SerializeField]
	    public bool HasDeconstructionTechLock { get; private set; }
	    [field: SerializeField]
	    public bool Disappeared { get; private set; }

	    public State CurrentState
	    {
		    get => _CurrentState;
		    set
		    {
			    // Equal or lower values are ignored, so setting Transmission on a Seen module
			    // changes nothing and raises no event.
			    if (value > _CurrentState)
			    {
				    _CurrentState = value;
				    if(_CurrentState == State.Scavenged)
				    {
					    IsUsedByRequest = false;
				    }
				    if(_CurrentState == State.Scavenged && PointOfInterestInstance)
				    {
					    PointOfInterestInstance.SetToScavenged();
				    }

				    if (_CurrentState == State.Transmission ||
				        _CurrentState == State.Seen)
				    {
					    // Reaching Transmission or Seen uncovers the structure's deposit
					    // resources, passing Int32.MaxValue.
					    if (RelatedStructureInstance.HasResourceDepositInstance())
					    {
						    RelatedStructureInstance.GetResourceDepositInstance().ConvertTemplateResources(
							    PCResourceManager.TribeTemplateRevealType.Uncover,
							    Int32.MaxValue);
					    }
				    }
				    // The controller is told of every accepted change before the module's own
				    // event fires.
				    if (RelatedStructureInstance.BuildingInstance)
				    {
					    RelatedStructureInstance.BuildingInstance.DerelictModulesController.NotifyModuleChangedState(this);
				    }
				    EventNonSerializedStateChanged?.Invoke(this);
			    }
		    }
	    }

	    #endregion
	    // ================================
	    // ================================

	    public PCBuildingDerelictModule Initialize(string moduleID, PCStructureInstance relatedStructure)
	    {
		    // The encounter resource set is created before the data lookup, so it exists even when
		    // the ID is missing.
		    _EncounterResourceSet = ResourceSetFactory.Create();
		    _EncounterResourceSet.SetParent(this);
		    // On a failed lookup, TryGetValue leaves _DataInstance null and the method returns
		    // before the structure and locks are set.
		    if (DerelictModulesDataManager.GetState().DerelictModulesByID.TryGetValue(moduleID, out _DataInstance)
		        == false)
		    {
			    Debug.LogError($"Derelict module is missing [{moduleID}] - check spreadsheet data!");
			    return this;
		    }

		    RelatedStructureInstance = relatedStructure;
		    if (ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.TokenID) == false)
		    {
			    if (TokensManager.GetState().TokenByID.TryGetValue(DataInstance.Asset.Data.TokenID, out PCToken token))
			    {
				    AvailableToken = token;
			    }
			    else
			    {
				    UnityEngine.Debug.LogError("There is no Token with ID: "+ DataInstance.Asset.Data.TokenID);
			    }
		    }

		    // Each lock flag only records whether the matching data field is filled; whether the
		    // lock can actually be cleared is checked later.
		    KeyLock = ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.RequiredKey) == false;
		    DeconstructionKeyLock = ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.DeconstructKey) == false;
		    
		    HasDeconstructionSkillLock = ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.DeconstructSkill) == false;
		    HasDeconstructionTechLock = ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.DeconstructTech) == false;
		    // Integer Random.Range excludes the upper bound, so the index lies between 0 and the
		    // portrait count minus one.
		    NoNameCitizenIndex = UnityEngine.Random.Range(0, Defaults.NoNameCitizensVisualDefinition.NoNameCitizensPortraitsCount);

		    if (DataInstance.PointOfInterestDataInstance)
		    {
			    PointOfInterestInstance = GenericFactory.Create<PCPointOfInterestInstance>(this);
			    PointOfInterestInstance.Initialize(this);
		    }

		    // An already visible structure makes the module Seen now. A hidden one gets a reveal
		    // handler instead, which OnDestroy removes.
		    if (RelatedStructureInstance.Visibility != Visibility.Hidden)
		    {
			    CurrentState = State.Seen;
		    }
		    else
		    {
			    RelatedStructureInstance.EventVisibilityFirstRevealed += SetStateToSeen;
		    }
		    
		    // Runs last because the lock checks read both the bound data and the structure's
		    // building.
		    RefreshLockedStatus();
		    return this;
	    }

	    void SetStateToSeen()
	    {
		    CurrentState = State.Seen;
	    }

	    public string GetDescription()
	    {
		    // Transmission and Seen share the seen text; Scavenged falls back to it when no
		    // scavenged text is given.
		    switch (CurrentState)
		    {
			    case State.Initial:
				    return _DataInstance.Asset.Data.InitialStateDescription;
			    case State.Scavenged:
				    return ExtensionMethods.IsNullOrEmpty(_DataInstance.Asset.Data.ScavengedStateDescription)
					    ? _DataInstance.Asset.Data.SeenStateDescription
					    : _DataInstance.Asset.Data.ScavengedStateDescription
				    ;
			    default:
				    return _DataInstance.Asset.Data.SeenStateDescription;
		    }
	    }

	    public string GetDescriptionKey()
	    {
		    switch (CurrentState)
		    {
			    case State.Initial:
				    return _DataInstance.Asset.Data.InitialStateDescriptionKey;
			    case State.Scavenged:
				    // The fallback is chosen by the scavenged description text, not by its key, so
				    // it matches GetDescription.
				    return ExtensionMethods.IsNullOrEmpty(_DataInstance.Asset.Data.ScavengedStateDescription)
					    ? _DataInstance.Asset.Data.SeenStateDescriptionKey
					    : _DataInstance.Asset.Data.ScavengedStateDescriptionKey
				    ;
			    default:
				    return _DataInstance.Asset.Data.SeenStateDescriptionKey;
		    }
	    }

		public bool CanBeScavenged
		{
			get
			{
				// Scavenging needs a Seen or Transmission state, no active lock and no pending
				// repeatable event.
				if ((CurrentState == State.Seen || CurrentState == State.Transmission)
				&& !IsLocked
				&& !HasUndoneRepeatableEvent)
					return true;

				return false;
			}
		}
		
		public bool IsStateConsideredSeen
		{
			get
			{
				if (CurrentState == State.Seen
				    || CurrentState == State.Transmission)
					return true;

				return false;
			}
		}
	    
	    public void RefreshLockedStatus()
	    {
		    // A scavenged module is never locked. Otherwise any missing required perk, any
		    // required skill no eligible worker reaches, or an unused access key locks it. The
		    // checks short-circuit, and the helpers overwrite HasDeconstructionTechLock and
		    // HasDeconstructionSkillLock using these access lists; if the tech check locks, the
		    // skill flag keeps its old value.
		    IsLocked = 
			    CurrentState != State.Scavenged 
			    && (IsTechLocked(DataInstance.Asset.Data.RequiredTech)
			    || IsSkillLocked(DataInstance.Asset.Data.RequiredSkill, tuple => tuple.Item1, tuple => tuple.Item2) 
                || KeyLock)
			    ;
	    }
	    
	    
	    public bool HasUndoneRepeatableEvent
	    {
		    // Pending only while some repeatable event exists, from the override or the asset, and
		    // it is not yet done.
		    get => ExtensionMethods.IsNullOrEmpty(GetRepeatableEvent) == false && IsRepeatableEventDone == false;
	    }
	    public bool HasUndoneIncidentEvent
	    {
		    // Stays true until ActivateIncident succeeds.
		    get => ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.IncidentEvent) == false && IncidentActivated == false;
	    }

	    /// <param name="skills"> par. 1 is skill id and par 2 is required lvl</param>
	    bool IsSkillLocked<T>(T[] skills, Func<T, string> getSkillIDFunc, Func<T, int> getSkillLevelFunc)
	    {
		    // Without a building or its derelict module controller, the module counts as
		    // skill-locked.
		    if (!RelatedStructureInstance.ProvideBuildingInstance ||
		        !RelatedStructureInstance.ProvideBuildingInstance.DerelictModulesController)
		    {
			    return true;
		    }
		    // Every skill must be met by some reachable receiver whose workforce comes from a
		    // scavenger camp or resource warehouse with a working citizen at that level. For
		    // example, [(A,2),(B,1)] with a level-3 A worker but no B worker locks. An empty list
		    // unlocks.
		    foreach (var skill in skills)
		    {
			    if (!RelatedStructureInstance.ProvideBuildingInstance.DerelictModulesController
				    .IsReachable(receiver =>
				    {
					    if (receiver.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance
						    {
							    ActiveFunction: PCBuildingFunctionScavengerCamp or PCBuildingFunctionResourceWarehouse
						    })
					    {
						    foreach (var citizen in receiver.RelatedWorkforce.WorkingCitizens)
						    {
							    if (citizen.Tribe.TribeSkills.HasSufficientSkillLvl(
								    getSkillIDFunc.Invoke(skill), getSkillLevelFunc.Invoke(skill)))
							    {
								    return true;
							    }
						    }
					    }
					    return false;
				    }))
			    {
				    // The result also sets HasDeconstructionSkillLock, whichever skill list was
				    // passed.
				    HasDeconstructionSkillLock = true;
				    return true;
			    }
		    }
		    HasDeconstructionSkillLock = false;
		    return false;
	    }
	    public List<PCCitizenSkill> LockingSkills
	    {
		    get
		    {
			    // Built from the deconstruction skills; entries whose lookup yields null are
			    // skipped.
			    var skills = new List<PCCitizenSkill>();
			    foreach (var skill in DataInstance.Asset.Data.DeconstructSkill)
			    {
				    var skillInstance = CitizenManager.GetState().SkillsById[skill.Item1];
				    if(skillInstance == null)
					    continue;
				    
				    skills.Add(skillInstance);
			    }

			    return skills;
		    }
	    }
	    
	    bool IsTechLocked(string[] perks)
	    {
		    // The first perk that is not unlocked locks and sets HasDeconstructionTechLock; an
		    // empty list leaves the module unlocked.
		    foreach (var perk in perks)
		    {
			    if (TechTreeManager.IsPerkUnlocked(perk) == false)
			    {
				    HasDeconstructionTechLock = true;
				    return true;
			    }
		    }
		    HasDeconstructionTechLock = false;
		    return false;
	    }

	    public List<PCTechTreePerk> LockingTechTreePerks
	    {
		    get
		    {
			    // Built from the deconstruction perks; IDs the tech tree cannot resolve are
			    // skipped.
			    var perks = new List<PCTechTreePerk>();
			    foreach (var perk in DataInstance.Asset.Data.DeconstructTech)
			    {
				    var perkInstance = TechTreeManager.GetPerkById(perk);
				    if(perkInstance == null)
					    continue;
				    
				    perks.Add(perkInstance);
			    }

			    return perks;
		    }
	    }

	    public PCResource LockingResource
	    {
			get
			{
				// Only an active deconstruction key lock reports a resource, so after
				// UseDeconstructionKey this returns null.
				if (DeconstructionKeyLock)
				{
					var resource = ResourceManager.GetResource(DataInstance.Asset.Data.DeconstructKey);
					if (resource != null)
						return resource;
				}
				
				return null;
			}
		}
		
	    // ================================
	    #region //UNITY
	    // ================================
	    public override void OnDestroy()
	    {
		    // Unsubscribes the reveal handler added in Initialize when the game controller allows
		    // destroy-time work.
		    if (PCGameController.CanExecuteOnDestroyMethod(this))
		    {
			    if (RelatedStructureInstance != null)
			    {
				    RelatedStructureInstance.EventVisibilityFirstRevealed -= SetStateToSeen;
			    }
		    }

		    base.OnDestroy();
	    }
	    #endregion
	    // ================================
	    // ================================
	    
        // ================================
        #region //INVENTORY
        // ================================
        
        
        
        void Inspector_AddResource(string resourceID, int value)
        {
	        AddResource(ResourceManager.GetResource(resourceID), value);
        }
        public void AddResource(PCResource resource, int value)
        {
	        ChangeResource(resource, value, false);
        }
        
        public void RemoveResource(PCResource resource, int value)
        {
	        ChangeResource(resource, value, true);
        }

        void ChangeResource(PCResource resource, int value, bool remove)
        {
	        // A temporary one-resource set carries the change to the building's controller and is
	        // destroyed right after the call. Additions pass IsLocked along, while removals always
	        // pass true.
	        var sp = ResourceSetFactory.Create();
	        sp.AddResource(resource, value, 1);
	        if (remove)
	        {
		        RelatedStructureInstance.ProvideBuildingInstance.DerelictModulesController.RemoveResources(sp, true);
	        }
	        else
	        {
		        RelatedStructureInstance.ProvideBuildingInstance.DerelictModulesController.AddResources(sp, IsLocked);
	        }

	        VMScriptableObject.DestroyImmediate(sp);
        }

        public void Flush()
        {
			// Removes the module's whole data resource set from the controller in one call.
			RelatedStructureInstance.ProvideBuildingInstance.DerelictModulesController.RemoveResources(DataInstance.Resources, true);
        }

        public void ActivateIncident()
        {
            var incidentEventInstance = GameEventsManager.GetState().GetEventByID(DataInstance.Asset.Data.IncidentEvent);
            if (incidentEventInstance == null)
            {
	            UnityEngine.Debug.LogError("There is no Incident Event with id: "+ DataInstance.Asset.Data.IncidentEvent);
	            return;
            }
            // The flag is set only when activation succeeds, so a failed attempt leaves the
            // incident pending for another try.
            if (incidentEventInstance.ForceRequestEventActivation())
            {
	            IncidentActivated = true;
            }
        }
        #endregion
        // ================================
        // ================================
        
        public bool HasDeconstructionLock
        {
	        get
	        {
		        // Checks deconstruction tech, then skills, then the key, where a key lock blocks
		        // only while no key is usable. These calls also rewrite the tech and skill lock
		        // flags for the deconstruction lists.
		        if(IsTechLocked(DataInstance.Asset.Data.DeconstructTech))
			        return true;
		        if(IsSkillLocked(DataInstance.Asset.Data.DeconstructSkill, tuple => tuple.Item1, tuple => tuple.Item2))
					return true;
				
		        if (DeconstructionKeyLock)
		        {
			        return CanUseDeconstructionKey() == false;
		        }

		        return false;
	        }
        }
        
        public bool CanUseAccessKey()
        {
	        // Without an access key lock there is nothing to unlock, so the key counts as not
	        // usable.
	        if(KeyLock == false)
		        return false;
	        
	        return CanUseKey(DataInstance.Asset.Data.RequiredKey);
        }

        public bool CanUseDeconstructionKey()
        {
	        if(DeconstructionKeyLock == false)
		        return false;
	        
	        return CanUseKey(DataInstance.Asset.Data.DeconstructKey);
        }

        bool CanUseKey(string key)
        {
	        var resource = ResourceManager.GetResource(key);
	        
	        // Needs the resource to exist and to have an unreserved amount above zero.
	        return resource && resource.GetResourceValueWithoutReserved() > 0;
        }
        
        public void UseAccessKey()
        {
	        if(CanUseAccessKey() == false)
		        return;
	        
	        // Consumes one key unit and clears KeyLock; IsLocked keeps its old value until
	        // RefreshLockedStatus runs again.
	        UseKey(DataInstance.Asset.Data.RequiredKey);
	        KeyLock = false;
        }

        public void UseDeconstructionKey()
        {
	        if(CanUseDeconstructionKey() == false)
		        return;
	        
	        UseKey(DataInstance.Asset.Data.DeconstructKey);
	        DeconstructionKeyLock = false;
        }

        void UseKey(string key)
        {
	        var resource = ResourceManager.GetResource(key);
	        if (resource)
	        {
		        // Takes one unit, tagged as consumption with the module's data ID as its source.
		        resource.ChangeResourceValue(-1, new Tuple<string, string>(nameof(EResourceChangeSourceType.Consumption), DataInstance.Asset.Data.ID));
	        }
        }

        public int GetDeconstructionLocksCount
        {
	        get
	        {
		        // Counts configured lock kinds, not those still active, so the result runs from 0
		        // to 3; two perks plus a key give 2.
		        var locksCount = 0;
		        if (DataInstance.Asset.Data.DeconstructTech.Length > 0)
			        locksCount += 1;
		        if (DataInstance.Asset.Data.DeconstructSkill.Length > 0)
			        locksCount += 1;
		        if (ExtensionMethods.IsNullOrEmpty(DataInstance.Asset.Data.DeconstructKey) == false)
			        locksCount += 1;
		        
		        return locksCount;
	        }
        }

        public void Disappear()
        {
	        // Runs at most once, and only for modules whose data asks to disappear on resolution.
	        if (Disappeared
	            || DataInstance.Asset.Data.DisappearOnResolution == false)
		        return;
	        
	        Disappeared = true;

	        EventNonSerializedDisappeared?.Invoke(this);
        }

        public bool TryToObtainToken(out PCToken token)
        {
	        token = null;
	        // Each module gets one attempt, because the token is cleared whether or not the roll
	        // succeeds.
	        if(AvailableToken == null)
		        return false;
	        // Reseeds Unity's shared random generator from the current millisecond before rolling.
	        UnityEngine.Random.InitState(DateTime.Now.Millisecond);
	        // Range(0, 100) gives 0 to 99 and passes when the roll is not above TokenChance; a
	        // chance of 30 passes 31 of the 100 values.
	        if (UnityEngine.Random.Range(0, 100) <= DataInstance.Asset.Data.TokenChance)
	        {
		        token = AvailableToken;
	        }
	        
	        ClearToken();
	        // PCToken converts to bool here, so the result says whether a token was handed out.
	        return token;
        }

        void ClearToken()
        {
	        AvailableToken = null;
        }
    }
}
