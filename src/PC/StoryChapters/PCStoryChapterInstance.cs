/*
 * Wraps one story chapter in a serializable object and exposes the chapter's data ID.
 */
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.StoryChapters
{
	public class PCStoryChapterInstance : VMSerializableScriptableObject
	{
		[field: SerializeField] public PCStoryChapter StoryChapter { get; private set; }

		/// <summary>
		/// Needs Initialize to have set StoryChapter before it is read.
		/// </summary>
		public string ID => StoryChapter.Asset.Data.ID;
		
		public void Initialize(PCStoryChapter storyChapter)
		{
			StoryChapter = storyChapter;
		}
	}
}
