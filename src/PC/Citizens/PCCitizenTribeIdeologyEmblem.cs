/*
 * Picks a tribe's emblem sprites from its main and secondary ideologies. InitializeIdeologyEmblem
 * reseeds the random generator, then the private DrawAttributes chooses attribute indices in one
 * of two layouts at even odds, and the public DrawAttributes turns the set indices into sprites.
 * The draw repeats while the resulting set equals one in attributesSetsInUse. A draw that returns
 * without a missing sprite therefore matches none of the sets passed in.
 */
using System.Collections.Generic;
using IXRANEX;
using UnityEngine;
using System.Linq;
using Newtonsoft.Json;

namespace PC.Citizens
{
    public class PCCitizenTribeIdeologyEmblem : VMSerializableScriptableObject
    {
        #region Attributes

        [SerializeField] PCCitizenTribe Tribe;

        /// <summary>
        /// Not written to JSON. Only the indices below are, and the public DrawAttributes can
        /// rebuild the sprites from them.
        /// </summary>
        [SerializeField]
        [JsonIgnore]
        private List<Sprite> Attributes = new List<Sprite>();

        /// <summary>
        /// An index of -1 means unset; the public DrawAttributes adds no sprite for it.
        /// </summary>
        [SerializeField] private int MainIdeologyEmblemAttributeIndex = -1;
        [SerializeField] private int MainIdeologyDecorationAttributeIndex = -1;
        [SerializeField] private int SecondaryIdeologyDecorationAttributeIndex = -1;

        #endregion

        public void InitializeIdeologyEmblem(PCCitizenTribe tribe,
            List<List<Sprite>> attributesSetsInUse)
        {
            Tribe = tribe;
            // Reseeds the shared UnityEngine.Random state from the millisecond part of the clock,
            // 0 to 999, so every later UnityEngine.Random draw follows from that seed.
            Random.InitState(System.DateTime.Now.Millisecond);
            DrawAttributes(tribe, attributesSetsInUse);
        }

        #region Get Main Ideology Emblem Data

        public PCCitizenTribe GetTribe => Tribe;
        public Color GetBackgroundColor => Tribe.MainColor;
        public List<Sprite> GetAttributes => Attributes;
        public Color GetAttributeColor => Color.white;
        public Sprite GetEmblemIcon => Tribe.EmblemIcon;

        #endregion


        #region Attribute Selection

        private void DrawAttributes(PCCitizenTribe tribe,
            List<List<Sprite>> attributesSetsInUse)
        {
            Tribe = tribe;
            Attributes = new List<Sprite>();
            // Random.Range with integer bounds excludes the upper one, so this gives 0 or 1, each
            // branch at even odds.
            if (Random.Range(0, 2) == 0)
            {
                // Main = Main Emblem
                // Secondary = emblems of the same type only
                MainIdeologyEmblemAttributeIndex = tribe.GetMainIdeology().RandomEmblemAttributeIndex;
                MainIdeologyDecorationAttributeIndex = tribe.GetMainIdeology().RandomDecorationAttributeIndex;
            }
            else
            {
                // Main = Main Emblem
                // Secondary = random Emblem
                MainIdeologyEmblemAttributeIndex = tribe.GetMainIdeology().RandomEmblemAttributeIndex;
                SecondaryIdeologyDecorationAttributeIndex = tribe.GetSecondaryIdeology().RandomDecorationAttributeIndex;
            }

            DrawAttributes();
            // A missing sprite ends the draw with a warning, and the check against sets in use is
            // skipped.
            if (Attributes.Any(a => a == null))
            {
                Debug.LogWarning(
                    "At least one of emblem sprites is empty, please check if the Ideologies SO datas are correctly filled "
                );
                return;
            }

            // Redraws, recursively, while a set in use holds the same sprites as this draw. Indices
            // left from an earlier pass stay set, so a redraw can keep a decoration from both
            // branches.
            if (attributesSetsInUse.Count > 0 &&
                attributesSetsInUse.Where(x => new HashSet<Sprite>(x).SetEquals(Attributes)).FirstOrDefault() != null)
            {
                // The comparison ignores order and repeats, so a draw of [A, B] counts as taken
                // when a set in use is [B, A].
                DrawAttributes(tribe, attributesSetsInUse);
            }
        }

        /// <summary>
        /// Appends to Attributes without clearing it, in the order main emblem, main decoration,
        /// secondary decoration. Only the private overload starts from an empty list.
        /// </summary>
        public void DrawAttributes()
        {
            if (MainIdeologyEmblemAttributeIndex != -1)
            {
                Attributes.Add(
                    Tribe.GetMainIdeology()
                        .GetEmblemAttribute(MainIdeologyEmblemAttributeIndex)
                );
            }

            if (MainIdeologyDecorationAttributeIndex != -1)
            {
                Attributes.Add(
                    Tribe.GetMainIdeology()
                        .GetDecorationAttribute(MainIdeologyDecorationAttributeIndex)
                );
            }

            if (SecondaryIdeologyDecorationAttributeIndex != -1)
            {
                Attributes.Add(
                    Tribe.GetSecondaryIdeology()
                        .GetDecorationAttribute(SecondaryIdeologyDecorationAttributeIndex)
                );
            }
        }

        #endregion
    }
}
