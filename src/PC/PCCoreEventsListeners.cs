/*
 * Declares closed, non-generic subclasses of the VM event framework's generic types so Unity can
 * serialize them and create them as assets. Each one-parameter event asset carries a single
 * payload type. Each listener component pairs one such event type with a matching UnityEvent
 * subclass, so responses wired in the inspector receive that payload. PCCoreEventsList gathers
 * event assets of any payload type into one serialized list.
 */
using System;
using System.Collections.Generic;
using PC.Buildings;
using PC.Citizens;
using PC.Laws;
using PC.Onboarding;
using PC.TechTree;
using PC.TerrainGrid;
using PC.WorldView;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Events;
using IXRANEX;

namespace PC
{
    /// <summary>
    /// Listener for law events. It binds PCCoreEventLawParameter to UnityEventLawParameter. The
    /// body is empty, so all of its behaviour comes from the generic base.
    /// </summary>
    public class PCCoreEventLawParameterListener : VMEventOneParameterListener<PCLaw, PCCoreEventLawParameter, UnityEventLawParameter>
    {

    }
    
    /// <summary>
    /// A Serializable, closed subclass of UnityEvent&lt;PCLaw&gt; gives Unity's serializer a
    /// concrete type for the listener's response field, so it can be shown and wired in the
    /// inspector.
    /// </summary>
    [Serializable, JsonIgnoreSerialization]
    public class UnityEventLawParameter : UnityEvent<PCLaw> { }
    
    /// <summary>
    /// Same pairing for point-of-interest instances. The event type and the UnityEvent type must
    /// share the payload type PCPointOfInterestInstance.
    /// </summary>
    public class PCCoreEventPointOfInterestInstanceParameterListener : VMEventOneParameterListener<PCPointOfInterestInstance, PCCoreEventPointOfInterestInstanceParameter, UnityEventPointOfInterestInstanceParameter>
    {

    }
    
    [Serializable, JsonIgnoreSerialization]
    public class UnityEventPointOfInterestInstanceParameter : UnityEvent<PCPointOfInterestInstance> { }
    
    /// <summary>
    /// Same pairing for tech tree perks.
    /// </summary>
    public class PCCoreEventTechTreePerkParameterListener : VMEventOneParameterListener<PCTechTreePerk, PCCoreEventTechTreePerkParameter, UnityEventTechTreePerkParameter>
    {

    }
    
    [Serializable, JsonIgnoreSerialization]
    public class UnityEventTechTreePerkParameter : UnityEvent<PCTechTreePerk> { }
    
    /// <summary>
    /// Same pairing for terrain grid tiles.
    /// </summary>
    public class PCCoreEventTerrainGridTileParameterListener : VMEventOneParameterListener<PCTerrainGridTile, PCCoreEventTerrainGridTileParameter, UnityEventTerrainGridTileParameter>
    {

    }
    
    [Serializable, JsonIgnoreSerialization]
    public class UnityEventTerrainGridTileParameter : UnityEvent<PCTerrainGridTile> { }
    
    /// <summary>
    /// Same pairing for citizen tribes.
    /// </summary>
    public class PCCoreEventTribeParameterListener : VMEventOneParameterListener<PCCitizenTribe, PCCoreEventTribeParameter, UnityEventTribeParameter>
    {

    }
    
    [Serializable, JsonIgnoreSerialization]
    public class UnityEventTribeParameter : UnityEvent<PCCitizenTribe> { }
    
    /// <summary>
    /// From here on, each class is an event asset type. CreateAssetMenu adds an entry under
    /// PC/CoreEvents in the Create menu, so instances are made as assets and referenced from
    /// listeners or PCCoreEventsList.
    /// </summary>
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventAudioClipsParameter", menuName = "PC/CoreEvents/CoreEventAudioClipsParameter")]
    public class PCCoreEventAudioClipsParameter : VMEventOneParameter<List<AudioClip>> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventBoolParameter", menuName = "PC/CoreEvents/CoreEventBoolParameter")]
    public class PCCoreEventBoolParameter : VMEventOneParameter<bool> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventIBuildableArchetypeParameter", menuName = "PC/CoreEvents/CoreEventIBuildableArchetypeParameter")]
    public class PCCoreEventIBuildableArchetypeParameter : VMEventOneParameter<IBuildableArchetype> { }
    /// <summary>
    /// Value-type payloads such as int and bool are copied into each raise.
    /// </summary>
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventIntParameter", menuName = "PC/CoreEvents/CoreEventIntParameter")]
    public class PCCoreEventIntParameter : VMEventOneParameter<int> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventLawParameter", menuName = "PC/CoreEvents/CoreEventLawParameter")]
    public class PCCoreEventLawParameter : VMEventOneParameter<PCLaw> { }
    /// <summary>
    /// Menu path and class are for onboarding sequence instances, and the payload is
    /// PCOnboardingSequenceInstance.
    /// </summary>
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventAudioClipsParameter", menuName = "PC/CoreEvents/CoreEventOnboardingSequenceParameter")]
    public class PCCoreEventOnboardingSequenceParameter : VMEventOneParameter<PCOnboardingSequenceInstance> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventPointOfInterestInstanceParameter", menuName = "PC/CoreEvents/CoreEventPointOfInterestInstanceParameter")]
	public class PCCoreEventPointOfInterestInstanceParameter : VMEventOneParameter<PCPointOfInterestInstance> { }
	/// <summary>
	/// Carries a list of strings. The list is a reference type, so receivers get the list object
	/// itself.
	/// </summary>
	[JsonIgnoreSerialization]
	[CreateAssetMenu(fileName = "CoreEventStringListParameter", menuName = "PC/CoreEvents/CoreEventStringListParameter")]
    public class PCCoreEventStringListParameter : VMEventOneParameter<List<string>> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventStringParameter", menuName = "PC/CoreEvents/CoreEventStringParameter")]
    public class PCCoreEventStringParameter : VMEventOneParameter<string> { }
    /// <summary>
    /// Payload is a set of StructureBlockComponent references. It has no matching listener class
    /// here.
    /// </summary>
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventStructureBlockComponentHashSetParameter", menuName = "PC/CoreEvents/CoreEventStructureBlockComponentHashSetParameter")]
    public class PCCoreEventStructureBlockComponentHashSetParameter : VMEventOneParameter<HashSet<StructureBlockComponent>> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventStructureParameter", menuName = "PC/CoreEvents/CoreEventStructureParameter")]
    public class PCCoreEventStructureParameter : VMEventOneParameter<PCStructureInstance> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventTechTreePerkParameter", menuName = "PC/CoreEvents/CoreEventTechTreePerkParameter")]
    public class PCCoreEventTechTreePerkParameter : VMEventOneParameter<PCTechTreePerk> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventTerrainGridTileParameter", menuName = "PC/CoreEvents/CoreEventTerrainGridTileParameter")]
    public class PCCoreEventTerrainGridTileParameter : VMEventOneParameter<PCTerrainGridTile> { }
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "CoreEventTribeParameter", menuName = "PC/CoreEvents/CoreEventTribeParameter")]
    public class PCCoreEventTribeParameter : VMEventOneParameter<PCCitizenTribe> { }

    /// <summary>
    /// An asset that lists core event assets.
    /// </summary>
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "_PCCoreEventsList", menuName = "PC/CoreEvents/CoreEventsList")]
    public class PCCoreEventsList : ScriptableObject
    {
        /// <summary>
        /// Typed as the abstract base so one list can hold events of every payload type above.
        /// </summary>
        [SerializeField] private List<VMEventAbstractBase> _CoreEvents;

        /// <summary>
        /// Returns the serialized list itself, not a copy, so callers can add or remove entries.
        /// </summary>
        public List<VMEventAbstractBase> CoreEvents => _CoreEvents;
    }
}
