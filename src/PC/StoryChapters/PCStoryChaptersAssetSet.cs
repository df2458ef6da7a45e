/*
 * Defines the editor-creatable asset set, typed by story-chapter asset, data sheet and data tuple.
 */
using UnityEngine;
using IXRANEX;

namespace PC.StoryChapters
{
	[CreateAssetMenu(fileName = "PCStoryChaptersAssetSet", menuName = "PC/StoryChapters/PCStoryChaptersAssetSet")]
	public class PCStoryChaptersAssetSet : VMAssetSet<PCStoryChaptersAsset, PCDataStoryChaptersSheet, PCDataStoryChaptersTuple>
	{
	}
}
