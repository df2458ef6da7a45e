/*
 * Holds an actor's data row plus references to its icon and full image resources, and lets
 * mod-supplied sprites override both. A mod sprite is looked up by the data ID with an _Icon
 * suffix for the icon, and by the bare ID for the image. When a mod sprite exists, the matching
 * resource is neither loaded nor read. Load and release calls pass along a loading source object.
 */
using System.IO;
using PC.Mods;
using UnityEngine;
using IXRANEX;

namespace PC.Actors
{
    [CreateAssetMenu(fileName = "PCActors", menuName = "PC/Actors/PCActorsAsset")]
    public class PCActorsAsset : VMAsset<PCDataActorsTuple>
    {
        public Sprite GetCharacterIcon => PCModsManager.TryGetSprite(Data.ID + "_Icon", out var modded)?
            modded:
            ResourceCharacterIcon.GetLoadedObject<Sprite>();
        public Sprite GetCharacterImage => PCModsManager.TryGetSprite(Data.ID, out var modded)?
            modded:
            ResourceCharacterImage.GetLoadedObject<Sprite>();
        [field: SerializeField]
        public VMResourceObject ResourceCharacterIcon { get; private set; }
        [field: SerializeField]
        public VMResourceObject ResourceCharacterImage { get; private set; }

        public void LoadCharacterImages(object loadingSource)
        {
            LoadCharacterIcon(loadingSource);
            LoadFullCharacter(loadingSource);
        }

        /// <summary>
        /// Releases both resources, including one that a mod sprite kept from being loaded.
        /// </summary>
        public void ReleaseImages(object loadingSource)
        {
            ResourceCharacterIcon?.ReleaseItem(loadingSource);
            ResourceCharacterImage?.ReleaseItem(loadingSource);
        }

        public void LoadCharacterIcon(object loadingSource)
        {
            if(PCModsManager.TryGetSprite(Data.ID + "_Icon", out _))
                return;
            
            ResourceCharacterIcon?.LoadItem<Sprite>(loadingSource);
        }

        public void LoadFullCharacter(object loadingSource)
        {
            if(PCModsManager.TryGetSprite(Data.ID, out _))
                return;
            
            ResourceCharacterImage?.LoadItem<Sprite>(loadingSource);
        }

        /// <summary>
        /// Keeps each resource's file name and swaps its folder for the given path. Example: path
        /// Actors and Old/hunter.png gives Actors/hunter.png, while an empty path gives hunter.png.
        /// A resource with an empty path is left unchanged.
        /// </summary>
        public void DEBUG_ChangeResourceObjectsPath(string path)
        {
            if (!ResourceCharacterIcon.GetPath.IsNullOrEmpty())
            {
                ResourceCharacterIcon =
                    new VMResourceObject(
                        $"{(path.IsNullOrEmpty() ? "" : path + "/")}{Path.GetFileName(ResourceCharacterIcon.GetPath)}");
            }

            if (!ResourceCharacterImage.GetPath.IsNullOrEmpty())
            {
                ResourceCharacterImage =
                    new VMResourceObject(
                        (path.IsNullOrEmpty() ? "" : path + "/") + Path.GetFileName(ResourceCharacterImage.GetPath));
            }
        }
    }
}
