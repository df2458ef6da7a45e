/*
 * Defines a story-chapter asset holding one chapter data tuple, creatable from the editor asset
 * menu.
 */
using UnityEngine;
using IXRANEX;

namespace PC.StoryChapters
{
	[CreateAssetMenu(fileName = "PCStoryChapters", menuName = "PC/StoryChapters/PCStoryChaptersAsset")]
	public class PCStoryChaptersAsset : VMAsset<PCDataStoryChaptersTuple>
	{
	}
}
