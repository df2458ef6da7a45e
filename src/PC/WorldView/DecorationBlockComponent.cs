/*
 * A block for decoration objects whose size comes from its own Size field and whose prefab and id
 * come from PrefabAsset; on initialization it lets the visual object assign itself to a tile.
 */
using System;
using UnityEngine;

namespace PC.WorldView
{
	/// <summary>
	/// Представляет объект Декорации, обычно это небольшие объекты камни и травинки.
	/// </summary>
	[Serializable]
	public class DecorationBlockComponent : StructureBlockComponent
	{
		[Space]
		[Header("DECORATION CONFIG")]
		[SerializeField, BlockFieldToCopy]
		public GameObject		PrefabAsset;
		/// <summary>
		/// Footprint in tiles, one by one by default; width and length read its x and y.
		/// </summary>
		public Vector2Int		Size = Vector2Int.one;
		
		public override void	Initialize()
		{
			base.Initialize();
			
			// Only a visual object that carries an IVisibleDecoration component is assigned to a
			// tile.
			if (VisualData.VisualObjectTransform)
			{
				var visibleDecoration = VisualData.VisualObjectTransform.GetComponent<IVisibleDecoration>();
				if (visibleDecoration != null)
				{
					visibleDecoration.AssignToTile();
				}
			}
		}
		
		private void	OnPrefabAssetChangedByUser()
		{
			ResetVisualObjectTransform(true);
			OnPrefabAssetChanged();
		}
			
		private void	OnPrefabAssetChanged()
		{
			OnAssetChanged();
		}

		public override int		GetWidth()
		{
			return Size.x;
		}
		
		public override int		GetLength()
		{
			return Size.y;
		}

		public override Vector2Int	GetSize()
		{
			return Size;
		}
		
		public override Color	GetPrimitiveColor()
		{
			return Color.white;
		}
		
		public override GameObject	GetPrefab()
		{
			return PrefabAsset;
		}

		/// <summary>
		/// The id is the prefab's object name, or an empty string when there is no prefab.
		/// </summary>
		public override string	GetAssetID()
		{
			if (PrefabAsset != null)	
				return PrefabAsset.name;

			return "";
		}
	}
}
