/*
 * City effect that adds one derelict module to a building picked relative to the warehouse; its
 * three values are a building key, a module key and a minimum distance parsed as an integer.
 */
using JetBrains.Annotations;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectCityAddDerelictModule", menuName = "PC/Effects/City/AddDerelictModule")]
	public class PCEffectCityAddDerelictModule : PCEffectCity
	{
		[Inject] private PCBuildingManager BuildingManager;

		protected override int RequiredNumberOfValues => 3;

		protected override void Execute(PCEffectDescription effectDescription, Conditions.IConditionContext context)
		{
			if (!int.TryParse(effectDescription.Values[2], out var minDistance))
			{
				Debug.LogError("Minimal distance is incorrect format");
				return;
			}
			
			// Nothing happens unless the named building is found and is currently derelict.
			if (!TryGetBuilding(BuildingManager, effectDescription.Values[0], out var building) || !building.IsDerelict)
				return;

			var closestToWarehouse = GetBuildingClosestToWarehouse(BuildingManager, building, minDistance);
			if (!closestToWarehouse)
				return;

			var currentModulesCount = 0;
			closestToWarehouse.DerelictModulesController.CreateModule(effectDescription.Values[1], ref currentModulesCount, true);
		}
	}
}
