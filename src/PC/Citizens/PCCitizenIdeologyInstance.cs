/*
 * Holds one owner's ideology state: an integer Value paired with a PCCitizenIdeology, from whose
 * asset the name, description, icon, opposing id and attribute sprites are all read. Initialize
 * must run before any getter, since every accessor dereferences the Ideology field it sets. Value
 * changes go through ModifyIdeology, which notifies EventIdeologyModified listeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
namespace PC.Citizens
{
	public class PCCitizenIdeologyInstance : VMSerializableScriptableObject
	{
		[field: SerializeField]
		public int Value { get; private set; }

		public int RandomEmblemAttributeIndex
		{
			get
			{
				// Random.Range with int arguments excludes the upper bound, so the index falls in
				// 0..Count-1 and can be passed to GetEmblemAttribute.
				return UnityEngine.Random.Range(0, this.EmblemAttributes.Count);
			}
		}

		public int RandomDecorationAttributeIndex
		{
			get
			{
				return UnityEngine.Random.Range(0, this.DecorationAttributes.Count);
			}
		}

		public List<Sprite> EmblemAttributes
		{
			get
			{
				return this.Ideology.Asset.EmblemAttributes;
			}
		}

		public List<Sprite> DecorationAttributes
		{
			get
			{
				return this.Ideology.Asset.DecorationAttributes;
			}
		}

		[field: SerializeField]
		public event Action<PCCitizenIdeologyInstance, int> EventIdeologyModified;

		public void Initialize(PCCitizenIdeology ideology, int value)
		{
			// Names the Unity object after the ideology id.
			base.name = ideology.GetId();
			this.Ideology = ideology;
			this.Value = value;
		}

		public void ModifyIdeology(int change)
		{
			// The event receives the delta, not the new total: a Value of 10 with a change of -3
			// leaves 7 and reports -3, so listeners read Value for the total.
			this.Value += change;
			Action<PCCitizenIdeologyInstance, int> eventIdeologyModified = this.EventIdeologyModified;
			if (eventIdeologyModified == null)
			{
				return;
			}
			eventIdeologyModified(this, change);
		}

		public PCCitizenIdeology GetIdeology()
		{
			return this.Ideology;
		}

		public string GetId()
		{
			return this.Ideology.GetId();
		}

		public string GetName()
		{
			return this.Ideology.Asset.GetLocalizedName();
		}

		public string GetDescription()
		{
			return this.Ideology.Asset.GetLocalizedDescription();
		}

		public string GetOpposingIdeologyId()
		{
			return this.Ideology.Asset.Data.OpposingIdeology;
		}

		public Sprite GetIcon()
		{
			return this.Ideology.Asset.GetIcon;
		}

		public Sprite GetEmblemAttribute(int index)
		{
			return this.EmblemAttributes[index];
		}

		public Sprite GetDecorationAttribute(int index)
		{
			return this.DecorationAttributes[index];
		}

		[SerializeField]
		private PCCitizenIdeology Ideology;

		public bool ShouldBeDisplayedAsMain;
	}
}
