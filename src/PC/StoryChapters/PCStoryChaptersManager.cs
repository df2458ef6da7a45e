/*
 * Owns the story-chapter asset set and hands it to its runtime state so the state can build
 * chapter instances. It can also reload the set's data. RefreshStoryChapters builds the default
 * refresh entry for the set's worksheet name and sends it through RefreshAssetSet.
 */
using System.Collections.Generic;
using PC.Logistics;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.StoryChapters
{
	[CreateAssetMenu(
		fileName = "PCStoryChaptersManager",
		menuName = "PC/StoryChapters/ChaptersManager"
	)]
	public class PCStoryChaptersManager : PCManagerWithState<PCStoryChaptersManagerState>, IModableManager
	{
		[SerializeField] PCStoryChaptersAssetSet StoryChaptersAssetSet;
		public PCStoryChaptersAssetSet StoryChaptersSet => StoryChaptersAssetSet;

		public override List<VMAbstractAssetSet> GetAssetSets()
			=> new List<VMAbstractAssetSet> { StoryChaptersSet };

		public void Initialize()
		{
			RuntimeState.Initialize(StoryChaptersSet);
		}

		public void RefreshStoryChapters()
		{
			RefreshAssetSet(GetDefaultRefreshTuple(StoryChaptersSet.Data.WorksheetName));
		}

		public void RefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive)
		{
			// Does nothing when no set is assigned or when ShouldRefreshAssetSet returns false for
			// this set's worksheet name.
			if (StoryChaptersSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive,
				StoryChaptersSet.Data.WorksheetName, out var isAdditive))
			{
				if (StoryChaptersSet.RefreshDataSetWithAssets(null, null, isAdditive))
				{
					Debug.Log("Refresh successful!!!");
				}
			}
		}
	}
}
