/*
 * Registers the building console jobs and carries each one out against the running game. Each
 * handler gets the split command words, with the command name in words[0]. Coordinates are
 * resolved step by step: TileAt finds the tile, StructureAt finds what stands on it, and
 * BuildingAt accepts only a finished building. Each step throws ArgumentException with a usage or
 * reason message when it fails. A handler that succeeds prints one Describe line, so every job's
 * output shows the structure's state right after the call.
 */
using System;
using System.Globalization;
using System.Linq;
using PC;
using PC.Citizens;
using PC.TerrainGrid;

namespace Host
{
    /// <summary>
    /// The building jobs: place (built by builders, or at once), prioritize, cancel, demolish,
    /// upgrade, switch mode, pause and staff, each passed to the call the building screens make.
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// Binds command words to handlers; a second assignment to the same key replaces the first.
        /// Paired words share one handler and differ only by a flag: build and spawn by instant,
        /// cancel and demolish by cancel, and prodpause and prodresume by pause.
        /// </summary>
        partial void AddBuildingCommands()
        {
            JobCommands["build"] = words => Place(words, false);
            JobCommands["spawn"] = words => Place(words, true);
            JobCommands["building"] = words => Console.WriteLine(Describe(StructureAt(words, 1, "building <x> <y>")));
            JobCommands["prio"] = Prioritize;
            JobCommands["cancel"] = words => Demount(words, true);
            JobCommands["demolish"] = words => Demount(words, false);
            JobCommands["undemolish"] = Undemolish;
            JobCommands["upgrade"] = Upgrade;
            JobCommands["mode"] = SwitchMode;
            JobCommands["prodpause"] = words => PauseProduction(words, true);
            JobCommands["prodresume"] = words => PauseProduction(words, false);
            JobCommands["workers"] = ChangeWorkers;
        }

        /// <summary>
        /// Only construction sites, demolitions and finished buildings carry a LogisticPriority;
        /// any other content maps to null and is refused. The structure is resolved before the word
        /// count is checked, so bad coordinates are reported ahead of a missing priority argument.
        /// For example, "prio 10 12 3" calls SetPriority(3); negative numbers pass, because
        /// ParseNumber allows them by default.
        /// </summary>
        private void Prioritize(string[] words)
        {
            const string usage = "prio <x> <y> <n|top>";
            PCStructureInstance structure = StructureAt(words, 1, usage);
            PC.Logistics.PCLogisticPriority priority = structure.GetStructureContent() switch
            {
                PCConstructionCommand construction => construction.LogisticPriority,
                PCDeconstructionCommand deconstruction => deconstruction.LogisticPriority,
                PCBuildingInstance building => building.LogisticPriority,
                _ => null,
            };
            if (priority == null || words.Length != 4)
            {
                // A missing priority is reported in preference to a usage error.
                throw new ArgumentException(priority == null ? $"{structure.GetAssetID()} has no priority" : "usage: " + usage);
            }
            if (words[3] == "top")
            {
                priority.SetTopPriority();
            }
            else
            {
                priority.SetPriority(ParseNumber(words[3], usage));
            }
            Console.WriteLine(Describe(structure) + (priority.IsTopPriority() ? ", top priority" : ""));
        }

        /// <summary>
        /// Cancel takes back a construction site, demolish takes down a building: both go through
        /// the world's DemountObject, which refuses what can't be taken down now.
        /// </summary>
        private void Demount(string[] words, bool cancel)
        {
            // The usage text is built from words[0], so the message names whichever command word
            // was typed.
            PCStructureInstance structure = StructureAt(words, 1, $"{words[0]} <x> <y>");
            // Cancel must hit a BuildingBuildCommand, and demolish must hit anything else; the
            // comparison rejects both mismatches in one test.
            if (cancel != (structure.GetStructureType() == EStructureType.BuildingBuildCommand))
            {
                throw new ArgumentException(cancel
                    ? $"{structure.GetAssetID()} at {words[1]},{words[2]} is not a construction site (demolish takes down buildings)"
                    : $"{structure.GetAssetID()} at {words[1]},{words[2]} is not a finished building (cancel takes back construction sites)");
            }
            // The id and content are captured before DemountObject, because the structure may be
            // disposed by it. The content is compared afterwards: a cancel whose content has
            // changed counts as done even though DemountObject returned false, while a false
            // return on a demolish is always an error.
            string id = structure.GetAssetID();
            PCStructureContent content = structure.GetStructureContent();
            // A cancelled site whose heaps still hold delivered materials stays (empty) until
            // porters have hauled them away; DemountObject then answers false.
            if (!Game.Container.Resolve<PCWorldObjectController>().DemountObject(structure) && (!cancel || structure.GetStructureContent() == content))
            {
                throw new ArgumentException($"{structure.GetAssetID()} at {words[1]},{words[2]} cannot be {(cancel ? "cancelled" : "demolished")} now"
                    + (cancel ? "" : " (not demolishable, the district's last warehouse, or in use)"));
            }
            // There are three outcomes: a disposed structure prints "gone", a cancelled site that
            // still stands lists its heaps, and a demolished building prints its current Describe
            // line.
            Console.WriteLine(structure.WasDisposed() ? $"{id} at {words[1]},{words[2]}: gone"
                : cancel ? $"{id} at {words[1]},{words[2]}: cancelled, heaps {HeapsReport(structure.GetHeapManager())} (carried back by porters)"
                : Describe(structure));
        }

        private void Undemolish(string[] words)
        {
            PCStructureInstance structure = StructureAt(words, 1, "undemolish <x> <y>");
            // Only a structure whose content is a PCDeconstructionCommand can be restored.
            if (!(structure.GetStructureContent() is PCDeconstructionCommand))
            {
                throw new ArgumentException($"{structure.GetAssetID()} at {words[1]},{words[2]} is not being demolished");
            }
            // The cancel goes through the grid controller, addressed by the structure's center
            // tile, rather than through the structure object.
            PCTerrainGridController.Instance.CancelDemountObjectAtTile(structure.CenterTile);
            Console.WriteLine(Describe(structure));
        }

        /// <summary>
        /// Without a name, the target is the building's upgrade building or else the first of its
        /// locked next-level buildings. An explicit fourth word replaces that target, or fails with
        /// "no building". A target equal to the upgrade building takes the upgrade path with its
        /// checks; any other named target replaces the building outright.
        /// </summary>
        private void Upgrade(string[] words)
        {
            const string usage = "upgrade <x> <y> [building]";
            PCBuildingInstance building = BuildingAt(words, 1, usage);
            PCBuildingManager buildings = Game.Container.Resolve<PCBuildingManager>();
            // The locked next-level fallback lets the perk-lock check below name the research. If
            // that fallback is not perk-locked and no name was given, it ends in "has no higher
            // level".
            PCBuilding target = building.GetUpgradeBuilding() ?? building.Building.GetLockedNextLevelBuildings().FirstOrDefault();
            if (words.Length == 4 && !buildings.TryGetBuilding(words[3], out target))
            {
                throw new ArgumentException($"no building '{words[3]}'");
            }
            if (target != null && target.IsPerkLocked())
            {
                throw new ArgumentException($"{target.GetAssetID()} is locked until its research: {target.GetHyperlinkData().Value}");
            }
            PCWorldObjectController world = Game.Container.Resolve<PCWorldObjectController>();
            PCStructureContent content;
            // Reference comparison: only the exact upgrade building reaches
            // UpgradeBuildingToHigherLevel.
            if (target != null && target == building.GetUpgradeBuilding())
            {
                if (!building.CanUpgrade() || !building.CanUpgradeStructure(target))
                {
                    throw new ArgumentException($"{building.GetAssetID()} cannot be upgraded to {target.GetAssetID()} now");
                }
                if (!building.CanStartUpgrade())
                {
                    // The shortage message lists only resources with a positive need, formatted as
                    // id*amount.
                    throw new ArgumentException($"not enough resources to upgrade {building.GetAssetID()} to {target.GetAssetID()} (needs "
                        + string.Join(" ", building.Building.GetResourcesNeedForUpgrade(target).ValueByResource.Where(pair => pair.Value > 0).Select(pair => $"{pair.Key.GetId()}*{pair.Value}")) + ")");
                }
                content = world.UpgradeBuildingToHigherLevel(building, target);
            }
            else if (target != null && words.Length == 4)
            {
                // Replacing a building with its own kind is refused before the world is asked.
                if (target == building.Building)
                {
                    throw new ArgumentException($"{building.GetAssetID()} is already a {target.GetAssetID()}");
                }
                content = world.ReplaceBuildingToNewOne(building, target);
            }
            else
            {
                throw new ArgumentException($"{building.GetAssetID()} has no higher level");
            }
            // A null result means the world controller declined the change.
            if (content == null)
            {
                throw new ArgumentException($"{building.GetAssetID()} was not changed to {target.GetAssetID()}");
            }
            // The structure instance of the returned content is described, since after the change
            // it may not be the one looked up at the start.
            Console.WriteLine(Describe(content.GetStructureInstance()));
        }

        /// <summary>
        /// The index must be a non-negative integer below Functions.Count. For example, on a
        /// building with modes "0 a, 1 b, 2 c", an index of 3 is refused with that list.
        /// </summary>
        private void SwitchMode(string[] words)
        {
            const string usage = "mode <x> <y> <index>";
            PCBuildingInstance building = BuildingAt(words, 1, usage);
            if (words.Length != 4)
            {
                throw new ArgumentException("usage: " + usage + " (modes: " + ModeList(building) + ")");
            }
            int index = ParseNumber(words[3], usage, false);
            if (index >= building.Functions.Count)
            {
                throw new ArgumentException($"{building.GetAssetID()} has no mode {index} (modes: {ModeList(building)})");
            }
            // The activation result is checked by comparing ActiveFunction afterwards; if the mode
            // stayed unchanged, it is reported as locked.
            building.ActivateFunctionByID(index);
            if (building.ActiveFunction != building.Functions[index])
            {
                throw new ArgumentException($"mode {building.Functions[index].Function.ID} of {building.GetAssetID()} is locked");
            }
            Console.WriteLine(Describe(building.GetStructureInstance()));
        }

        private static string ModeList(PCBuildingInstance building)
        {
            // Positions in Functions are the same indices ActivateFunctionByID takes.
            return string.Join(", ", building.Functions.Select((function, index) => $"{index} {function.Function.ID}"));
        }

        private void PauseProduction(string[] words, bool pause)
        {
            PCBuildingInstance building = BuildingAt(words, 1, $"{words[0]} <x> <y>");
            // Only the active function is asked for a production submodule, so a building whose
            // current mode does not produce is refused even if another of its modes would.
            PCBuildingFunctionModuleProductionSubmodule production = (building.ActiveFunction as IPCBuildingFunctionModuleProductionProvider)?.GetProductionSubmodule()
                ?? throw new ArgumentException($"{building.GetAssetID()} at {words[1]},{words[2]} does not produce");
            if (pause)
            {
                // The manual pause flag is what Describe shows as "paused", kept apart from the
                // "waiting" state.
                production.ManuallyPauseProduction();
            }
            else
            {
                production.ManuallyUnpauseProduction();
            }
            Console.WriteLine(Describe(building.GetStructureInstance()));
        }

        /// <summary>
        /// The sign of n picks the direction: positive opens slots, negative closes them. Each
        /// round takes the first skill-slot group that can still move and asks it for as many as
        /// remain, capped by what that group allows. Progress is measured as the change in the
        /// total workforce count, not the count requested.
        /// </summary>
        private void ChangeWorkers(string[] words)
        {
            const string usage = "workers <x> <y> <+n|-n>";
            PCBuildingInstance building = BuildingAt(words, 1, usage);
            PCCitizenWorkforce workforce = building.GetPrimaryWorkforce()
                ?? throw new ArgumentException($"{building.GetAssetID()} at {words[1]},{words[2]} has no workplaces");
            // A change of 0 skips the loop and just prints the state.
            int change = words.Length == 4 ? ParseNumber(words[3], usage) : throw new ArgumentException("usage: " + usage);
            int left = Math.Abs(change);
            while (left > 0)
            {
                // The search restarts from the first group every round, so a group that filled up
                // on the last round is passed over. For example, with +3, the first group opens 2,
                // leaving 1, and the next round finds another group.
                PCCitizenWorkforceSkillSlots slots = workforce.WorkforceSkillsSlots
                    .FirstOrDefault(s => change > 0 ? s.HasFreeSlots() && s.GetPossibleSlotsCountToOpen(1) > 0 : s.AssignedCitizens.Count > 0);
                if (slots == null)
                {
                    break;
                }
                // For opening, the cap is how many of the group's free slots can be opened; for
                // closing, it is the group's assigned citizens.
                int count = Math.Min(left, change > 0 ? slots.GetPossibleSlotsCountToOpen(slots.FreeSlotsCount) : slots.AssignedCitizens.Count);
                int before = workforce.GetTotalWorkforceCount();
                if (change > 0)
                {
                    slots.OpenSlots(count);
                }
                else
                {
                    slots.CloseSlots(count);
                }
                // If a round changed nothing, the loop stops rather than spinning forever on a
                // group that accepts the call but assigns no one.
                int done = Math.Abs(workforce.GetTotalWorkforceCount() - before);
                if (done == 0)
                {
                    break;
                }
                left -= done;
            }
            // Any changes already made stay in place; the error carries the Describe line plus the
            // remainder left undone.
            if (left > 0)
            {
                throw new ArgumentException(Describe(building.GetStructureInstance()) + (change > 0
                    ? $" ({left} more not assigned: no free slot or no idle citizen with the skill)"
                    : $" ({left} more not removed: no worker left)"));
            }
            Console.WriteLine(Describe(building.GetStructureInstance()));
        }

        /// <summary>
        /// Words are the command, building id, x, y and an optional rotation. Spawn (instant) skips
        /// the perk lock and the region check, while build keeps both.
        /// </summary>
        private void Place(string[] words, bool instant)
        {
            RequireGame();
            string usage = $"{words[0]} <building> <x> <y> [rotation 0-3]";
            if (words.Length < 4 || words.Length > 5)
            {
                throw new ArgumentException("usage: " + usage);
            }
            PCBuildingManager buildings = Game.Container.Resolve<PCBuildingManager>();
            if (!buildings.TryGetBuilding(words[1], out PCBuilding building))
            {
                throw new ArgumentException($"no building '{words[1]}' (known: {string.Join(", ", buildings.GetAllBuildings().Keys)})");
            }
            PCTerrainGridTile tile = TileAt(words, 2, usage);
            if (!instant && building.IsPerkLocked())
            {
                throw new ArgumentException($"{building.GetAssetID()} is locked until its research: {building.GetHyperlinkData().Value}");
            }
            // Rotation defaults to 0, and values above 3 are refused.
            int rotation = words.Length == 5 ? ParseNumber(words[4], usage) : 0;
            if (rotation > 3)
            {
                throw new ArgumentException("usage: " + usage);
            }
            PCTerrainGridController grid = PCTerrainGridController.Instance;
            // The grid controller decides, from the rotation index, whether the footprint's two
            // sizes are exchanged.
            bool swap = PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotation);
            // The placement is checked at the tile's center position before anything is created,
            // so a refusal leaves the world unchanged.
            if (!grid.IsAvailableAreaForNewObject(building, tile.CenterPosition, swap, false, 0, rotation, checkRegionAvailability: !instant))
            {
                throw new ArgumentException($"{building.GetAssetID()} cannot be placed at {words[2]},{words[3]} (tiles taken, unfit ground or locked region)");
            }
            // A null result means creation failed even after the area check passed.
            PCStructureContent content = Game.Container.Resolve<PCWorldObjectController>().CreateNewStructureAtTile(building, tile, rotation, instantBuild: instant);
            if (content == null)
            {
                throw new ArgumentException($"{building.GetAssetID()} was not placed at {words[2]},{words[3]}");
            }
            Console.WriteLine(Describe(content.GetStructureInstance()));
        }

        /// <summary>
        /// Needs two words from index on, x and y. Game readiness is checked after the word count,
        /// so a short command reports usage first. For example, "building 4 7" with index 1 has
        /// length 3, which is enough; a tile outside the map is reported as "no tile 4,7".
        /// </summary>
        private PCTerrainGridTile TileAt(string[] words, int index, string usage)
        {
            if (words.Length < index + 2)
            {
                throw new ArgumentException("usage: " + usage);
            }
            if (!Game.GameManager.IsGameReadyToPlay())
            {
                throw new ArgumentException("no game is running");
            }
            int x = ParseNumber(words[index], usage);
            int y = ParseNumber(words[index + 1], usage, true);
            return PCTerrainGridController.Instance.GetTile(x, y) ?? throw new ArgumentException($"no tile {x},{y} on the map");
        }

        private PCStructureInstance StructureAt(string[] words, int index, string usage)
        {
            PCTerrainGridTile tile = TileAt(words, index, usage);
            // A disposed structure still referenced by the tile is treated as nothing built.
            PCStructureInstance structure = tile.Content.GetStructure();
            if (structure == null || structure.WasDisposed())
            {
                throw new ArgumentException($"nothing is built at {words[index]},{words[index + 1]}");
            }
            return structure;
        }

        private PCBuildingInstance BuildingAt(string[] words, int index, string usage)
        {
            PCStructureInstance structure = StructureAt(words, index, usage);
            // Construction sites and demolitions are refused here, with their structure type shown
            // in the message.
            return structure.GetStructureContent() as PCBuildingInstance
                ?? throw new ArgumentException($"{structure.GetAssetID()} at {words[index]},{words[index + 1]} is not a finished building ({structure.GetStructureType()})");
        }

        private static int ParseNumber(string text, string usage, bool allowNegative = true)
        {
            // TryParse with the invariant culture and NumberStyles.Integer accepts a leading sign
            // and surrounding white space, and fails on overflow. A negative value with
            // allowNegative false gets the same "not a number" message; for example, "-2" is
            // refused for a mode index.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || (!allowNegative && value < 0))
            {
                throw new ArgumentException($"'{text}' is not a number (usage: {usage})");
            }
            return value;
        }

        /// <summary>
        /// One line on a structure as the game holds it: what, where, its state.
        /// </summary>
        private static string Describe(PCStructureInstance structure)
        {
            // Starts from id, center tile and structure type. A disposed structure stops at
            // "gone"; otherwise the content's own details are added.
            PCTerrainGridTile center = structure.CenterTile;
            string text = $"{structure.GetAssetID()} at {center.GlobalIndex_X},{center.GlobalIndex_Y}: {structure.GetStructureType()}";
            if (structure.WasDisposed())
            {
                return text + ", gone";
            }
            switch (structure.GetStructureContent())
            {
                case PCBuildingInstance building:
                    // A null ActiveFunction leaves the mode blank rather than failing.
                    text += $", mode {building.ActiveFunction?.Function.ID}"
                        + $", district {(building.IsInCluster() ? building.ClusterInfo.Cluster.GetClusterName() : "none")}";
                    PCCitizenWorkforce workforce = building.GetPrimaryWorkforce();
                    if (workforce != null)
                    {
                        text += $", workers {workforce.GetTotalWorkforceCount()}/{workforce.GetWorkforceSlots()}";
                    }
                    PCBuildingFunctionModuleProductionSubmodule production = (building.ActiveFunction as IPCBuildingFunctionModuleProductionProvider)?.GetProductionSubmodule();
                    if (production != null)
                    {
                        // The checks run in order: a manual pause wins, then any other pause shows
                        // as "waiting", then a running cycle shows "producing", and anything else
                        // shows "idle".
                        text += production.IsManuallyPaused ? ", paused" : production.IsProductionPaused() ? ", waiting" : production.ProductionCycle.IsRunning() ? ", producing" : ", idle";
                    }
                    break;
                case PCConstructionProductionCycleCommand construction:
                    // Progress uses P0, so 0.25 prints as 25 percent with no decimals. "delivered"
                    // lists each required material's supply amount, with 0 where the supply
                    // manager has no entry.
                    text += $", {(construction.IsUpgrade() ? "upgrade" : "construction")} {construction.GetProductionProgress():P0}"
                        + $", builders {construction.GetPrimaryWorkforce().GetTotalWorkforceCount()}/{construction.GetPrimaryWorkforce().GetWorkforceSlots()}"
                        + $", materials {string.Join(" ", construction.GetMaterials().ValueByResource.Select(pair => $"{pair.Key.GetId()}*{pair.Value}"))}"
                        + $", delivered {string.Join(" ", construction.GetMaterials().ValueByResource.Select(pair => $"{pair.Key.GetId()}*{structure.GetSupplyManager().GetSupplyByResource(pair.Key)?.SupplyAmount ?? 0}"))}"
                        + $", priority {construction.LogisticPriority.GetPriority()}";
                    break;
                case PCDeconstructionCommand deconstruction:
                    // Progress is read from the structure, and the refund from the
                    // deconstruction's materials.
                    text += $", demolition {structure.GetDeconstructionProgress():P0}"
                        + $", refund {string.Join(" ", deconstruction.GetDeconstructionMaterials().ValueByResource.Select(pair => $"{pair.Key.GetId()}*{pair.Value}"))}";
                    break;
            }
            // Heaps are added for every content type, and only when there are any.
            if (!structure.GetHeapManager().IsEmpty())
            {
                text += ", heaps " + HeapsReport(structure.GetHeapManager());
            }
            return text;
        }
    }
}
