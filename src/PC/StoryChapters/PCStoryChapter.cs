/*
 * Specializes the generic asset-instance base for story-chapter assets and their data tuples.
 */
namespace PC.StoryChapters
{
	public class PCStoryChapter : IXRANEX.VMAssetInstance<PCStoryChaptersAsset, PCDataStoryChaptersTuple, PCStoryChapter>
	{
	}
}
