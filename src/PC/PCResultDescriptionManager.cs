/*
 * Initialize creates two result descriptions, each keyed by its name; they are left out of JSON
 * and stay null until Initialize has run.
 */
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;
using VM.ResultDescription;

namespace PC
{
	[CreateAssetMenu(fileName = "PCResultDescriptionManager", menuName = "PC/PCResultDescriptionManager")]
	public class PCResultDescriptionManager : VMScriptableObject
	{ 
		[field: JsonIgnore]
		public VMResultDescription Tribe_NoMissingIdeologies { get; protected set; }
		
		[field: JsonIgnore]
		public VMResultDescription Tribe_AlreadyEnoughTribes { get; protected set; }

		public void Initialize()
		{
			Tribe_NoMissingIdeologies = CreateInstance<VMResultDescription>().Initialize("Tribe_NoMissingIdeologies");
			Tribe_AlreadyEnoughTribes = CreateInstance<VMResultDescription>().Initialize("Tribe_AlreadyEnoughTribes");
		}
	}
}
