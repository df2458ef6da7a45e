/*
 * Holds the runtime list of story-chapter instances and tracks which one is current. Initialize
 * creates one chapter and one instance for each asset in the set and appends the instance to the
 * list. TrySetChapterById then selects from that list and raises the change event. OnDestroy drops
 * the list, the current chapter and every event subscriber.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.StoryChapters
{
    public class PCStoryChaptersManagerState : VMSerializableScriptableObject
    {
	    [SerializeField] private List<PCStoryChapterInstance> AllStoryChaptersInstances = new List<PCStoryChapterInstance>();
	    [field: SerializeField] public PCStoryChapterInstance CurrentChapter { get; private set; }
	    
	    public event Action<PCStoryChapterInstance> EventNonSerializedStoryChapterChanged;

	    /// <summary>
	    /// The list is not cleared first, so each call appends one more instance per asset.
	    /// </summary>
	    public void Initialize(PCStoryChaptersAssetSet assetsSet)
	    {
		    foreach (var itemAsset in assetsSet.GetAssets())
		    {
			    var storyChapter = GenericFactory.Create<PCStoryChapter>(this, "PCStoryChapter");
			    storyChapter.Initialize(itemAsset);
				
			    var storyChapterInstance = GenericFactory.Create<PCStoryChapterInstance>(this);
			    storyChapterInstance.Initialize(storyChapter);
				
			    AllStoryChaptersInstances.Add(storyChapterInstance);
		    }
	    }
	    
	    public override void OnDestroy()
	    {
		    base.OnDestroy();
		    AllStoryChaptersInstances?.Clear();
		    AllStoryChaptersInstances = null;
		    CurrentChapter = null;
		    EventNonSerializedStoryChapterChanged = null;
	    }
	    
	    /// <summary>
	    /// Returns true without raising the event for a null or empty ID and for the ID that is
	    /// already current. Returns false only when no instance has the ID, and CurrentChapter then
	    /// stays unchanged.
	    /// </summary>
	    public bool TrySetChapterById(string chapterId)
	    {
		    if (chapterId.IsNullOrEmpty())
		    {
			    return true;
		    }
		    
		    if(CurrentChapter != null && chapterId == CurrentChapter.ID)
		    {
			    return true;
		    }
		    
		    // If several instances share an ID, Find returns the first one added.
		    var chapterInstance = AllStoryChaptersInstances.Find(chapter => chapter.ID == chapterId);
		    if (chapterInstance == null)
		    {
			    Debug.LogError($"There is not story chapter with id: [{chapterId}]");
			    return false;
		    }

		    CurrentChapter = chapterInstance;
		    EventNonSerializedStoryChapterChanged?.Invoke(chapterInstance);
		    return true;
	    }
	}
}
