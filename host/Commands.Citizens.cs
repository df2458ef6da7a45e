/*
 * Carries out console jobs on citizens, tribes, districts and their buildings, and builds the
 * citizens report. Districts are addressed by their 1-based position in GetClusters, the same
 * numbering the report prints, or by name; tribes are addressed by id or asset id. Most changing
 * commands measure their effect by counting before and after the game call and print the
 * difference. Reading the report has a side effect: it clears the leaders' active comment. Pier
 * transfers are printed both in the report and after move-citizens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PC;
using PC.Citizens;

namespace Host
{
    /// <summary>
    /// The citizens' commands: the calls that the citizens', tribes' and districts' screens make.
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// Each entry maps one command word to its handler, and lock and unlock share LockSlots
        /// through a flag.
        /// </summary>
        partial void AddCitizenCommands()
        {
            JobCommands["citizens"] = words => Console.WriteLine(CitizensReport());
            JobCommands["kill"] = Kill;
            JobCommands["tribe"] = Tribe;
            JobCommands["sick"] = Sick;
            JobCommands["cure"] = Cure;
            JobCommands["move-citizens"] = MoveCitizens;
            JobCommands["autoassign"] = AutoAssign;
            JobCommands["wall"] = Wall;
            JobCommands["lock"] = words => LockSlots(words, true);
            JobCommands["unlock"] = words => LockSlots(words, false);
            JobCommands["allow"] = AllowTribe;
            JobCommands["radio"] = Radio;
            JobCommands["services"] = Services;
        }

        /// <summary>
        /// Resolved from the container on every access, not cached.
        /// </summary>
        private PCCitizenManager CitizenManager => Game.Container.Resolve<PCCitizenManager>();

        private PCClusterManager ClusterManager => Game.Container.Resolve<PCClusterManager>();

        /// <summary>
        /// Per tribe and per district: count, idle, workers, homeless, sick; per tribe the average of each need, its
        /// relations to the other active tribes (value and level) and its leader's comment on show (PCCitizenTribe.ActiveSnippet),
        /// which is then hidden, as its bubble is once read.
        /// </summary>
        private string CitizensReport()
        {
            // Builds a city-wide total line, then one block per tribe with citizens or activity,
            // one line per district that is active, has an encampment or holds citizens, and
            // finally the pier transfers under way.
            RequireGame();
            List<string> lines = new List<string>();
            PCCitizenManagerState state = CitizenManager.GetState();
            lines.Add($"citizens: {CitizenManager.GetTotalCitizenCount()}, idle {CitizenManager.GetIdleCitizenCount()}, "
                + $"homeless {state.Citizens.Count(c => c.IsHomeless())}, deaths {state.CitizenDeathsOverTime.Count}, killed {state.CumulativeKilledCitizenCount}, "
                + $"schedule {Game.Container.Resolve<PC.Citizens.PCCitizenScheduleManager>().Phase}");
            // A tribe is shown when it has citizens or is active; an inactive one is marked
            // "(inactive)".
            foreach (PCCitizenTribe tribe in CitizenManager.GetTribes().Where(tribe => tribe.Citizens.Count > 0 || tribe.IsActive()))
            {
                lines.Add($"tribe {tribe.GetId()}{(tribe.IsActive() ? "" : " (inactive)")}: " + CitizenCounts(tribe.Citizens) + ", needs " + NeedsReport(tribe.Citizens));
                // Relation values print with at most one decimal, and only toward active tribes.
                // Statuses and activities are counted across the tribe's citizens and grouped by
                // id; citizens with no current execution command are left out of activities. The
                // comment is appended only when ActiveSnippet is set.
                lines.Add($"  leader {tribe.TribeLeader?.GetAssetId()}, ideology {tribe.GetIdeologyCombination()}, "
                    + $"xp {tribe.TribeExperience.ExperienceValue} level {tribe.TribeExperience.ExperienceLevel}"
                    + (tribe.TribeExperience.CanLevelUp ? " (ready to upgrade)" : "") + ", skills "
                    + string.Join(" ", tribe.GetSkills().Select(skill => $"{skill.GetSkillID()}={skill.GetLevel()}")) + $", unrest {tribe.TribeUnrest.UnrestValue}"
                    + ", relations " + string.Join(" ", tribe.GetRelations().Where(pair => pair.Key.IsActive()).Select(pair => $"{pair.Key.GetId()}={pair.Value.GetValue():0.#} (level {pair.Value.CurrentRelationLevel})"))
                    + ", statuses " + string.Join(" ", tribe.Citizens.SelectMany(c => c.ActiveStatuses).GroupBy(status => status.GetId()).Select(group => $"{group.Key}={group.Count()}"))
                    + ", activities " + string.Join(" ", tribe.Citizens.Where(c => c.NeedManager.CurrentExecutionCommand != null)
                        .GroupBy(c => c.NeedManager.CurrentExecutionCommand.ActivityInstance.Asset.Data.ID).Select(group => $"{group.Key}={group.Count()}"))
                    + (tribe.ActiveSnippet ? $", says \"{tribe.ActiveSnippet.Text}\"" : ""));
            }
            // The comment bubble hides once read, and the next comment can come.
            Game.Container.Resolve<PCCitizenLeadersCommentsManager>().GetState().ClearActiveSnippet();
            // The counter advances before the skip test, so a hidden district still uses up its
            // number and the printed numbers match ParseDistrict's positions.
            int index = 0;
            foreach (PCCluster cluster in ClusterManager.GetClusters())
            {
                index++;
                if (!cluster.IsActiveOrHasEncampment && cluster.ClusterCitizenManager.Citizens.Count == 0)
                {
                    continue;
                }
                PCClusterCitizenManager citizens = cluster.ClusterCitizenManager;
                lines.Add($"district {index} {cluster.GetClusterName()}: " + CitizenCounts(citizens.Citizens)
                    + ", tribes " + string.Join(" ", citizens.Tribes.Select(tribe => $"{tribe.GetId()}={citizens.GetCitizenOfTribeCount(tribe)}"))
                    + $", buildings {cluster.ClusterBuildingManager.BuildingInstances.Count}, shelter slots {cluster.GetAvailableShelterSlotsInClusterCount()}/{cluster.GetShelterSlotsInClusterCount()}"
                    + $", work slots {cluster.GetAvailableWorkforceSlotsInClusterCount()}/{cluster.GetWorkforceSlotsInClusterCount()}"
                    + $", autoassign {(citizens.WorkforceDistributor.WorkforceAutoAssigner.Enabled ? "on" : "off")}"
                    + (cluster.ClusterDiseaseManager.IsContaminated ? $", epidemic ({cluster.ClusterDiseaseManager.FinalDiseaseSpreadingChance:0}% spreading chance)" : "")
                    + $", crime {citizens.ClusterCrimeManager.CurrentCrimeValue}");
            }
            // Transfers are listed from every pier the building manager has created.
            lines.AddRange(Game.Container.Resolve<PCBuildingManager>().GetState().CreatedStructures.Piers.SelectMany(PierTransfers));
            return string.Join("\n", lines);
        }

        private static string CitizenCounts(IEnumerable<PCCitizen> citizens)
        {
            // Materialized once so the counts below enumerate a list. The counts overlap: one
            // citizen can be idle, homeless and sick at once.
            List<PCCitizen> list = citizens.ToList();
            return $"{list.Count} citizens, idle {list.Count(c => c.IsIdle())}, workers {list.Count(c => c.HasAnyWorkplace)}, "
                + $"homeless {list.Count(c => c.IsHomeless())}, sick {list.Count(c => c.CitizenDiseaseManager.IsSick())}";
        }

        private static string NeedsReport(List<PCCitizen> citizens)
        {
            // Only needs that are on and unlocked are counted. Each is averaged per need id over
            // the citizens that have it and printed in the invariant culture with at most one
            // decimal; for example, values 40 and 45 give "42.5".
            return string.Join(" ", citizens.SelectMany(c => c.NeedManager.Needs).Where(need => need.IsOn && !need.IsLocked)
                .GroupBy(need => need.Data.ID)
                .Select(group => $"{group.Key}={group.Average(need => need.Value).ToString("0.#", CultureInfo.InvariantCulture)}"));
        }

        private PCCitizenTribe ParseTribe(string id)
        {
            // The id lookup runs first; the asset-id lookup and its assignment run only when that
            // fails, and the first tribe with a matching asset id is taken.
            if (!CitizenManager.TryGetTribeById(id, out PCCitizenTribe tribe) && (tribe = CitizenManager.GetTribesByAssetIds(id).FirstOrDefault()) == null)
            {
                throw new ArgumentException($"no tribe '{id}' (known: {string.Join(", ", CitizenManager.GetTribes().Select(t => t.GetId()))})");
            }
            return tribe;
        }

        /// <summary>
        /// kill &lt;tribe&gt; &lt;n&gt;: PCCitizenManager.KillCitizens, as the city-kill effects call it.
        /// </summary>
        private void Kill(string[] words)
        {
            // "killed" is the measured drop in the total citizen count, and "of" is the number
            // KillCitizens returns, so the two can differ.
            RequireGame();
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: kill <tribe> <n>");
            }
            PCCitizenTribe tribe = ParseTribe(words[1]);
            int before = CitizenManager.GetTotalCitizenCount();
            int attempted = CitizenManager.KillCitizens(ParseCount(words[2]), tribe, true);
            Console.WriteLine($"killed {before - CitizenManager.GetTotalCitizenCount()} of {attempted} ({tribe.GetId()} has {tribe.Citizens.Count} left)");
        }
    
        /// <summary>
        /// tribe arrive &lt;n&gt; | tribe emerge: a new tribe arrives with n citizens, or emerges from the others
        /// (PCCitizenManagerState.ArriveTribe/EmergeTribe, as the city effects call them);
        /// tribe &lt;id&gt; xp &lt;n&gt; | upgrade &lt;skill&gt; | leader &lt;leader&gt; | unrest &lt;n&gt;: the tribe panel's calls.
        /// </summary>
        private void Tribe(string[] words)
        {
            // Operator precedence makes the test (2 words and "emerge") or (3 words and "arrive").
            // Every other form needs exactly four words: a tribe, a subcommand and an argument.
            const string usage = "usage: tribe arrive <n> | tribe emerge | tribe <id> xp <n> | tribe <id> upgrade <skill> | tribe <id> leader <leader> | tribe <id> unrest <n>";
            RequireGame();
            if (words.Length == 2 && words[1] == "emerge" || words.Length == 3 && words[1] == "arrive")
            {
                PCCitizenManagerState state = CitizenManager.GetState();
                PCCitizenTribe newTribe;
                bool generated = words[1] == "emerge"
                    ? state.EmergeTribe(out newTribe)
                    : state.ArriveTribe(ParseCount(words[2]), out newTribe);
                if (!generated)
                {
                    // Reasons are fetched only after a failure, and only their description keys
                    // are printed.
                    state.CanGenerateTribeForArriveOrEmerge(out _, out VM.ResultDescription.VMResultDescriptionSet reasons);
                    throw new ArgumentException("no new tribe can come: " + string.Join(", ", reasons.Set.Select(result => result.DescripitonKey)));
                }
                // words[1] + "d" spells "emerged" or "arrived".
                Console.WriteLine($"tribe {newTribe.GetId()} {words[1]}d: {newTribe.Citizens.Count} citizens, ideology {newTribe.GetIdeologyCombination()}");
                return;
            }
            if (words.Length != 4)
            {
                throw new ArgumentException(usage);
            }
            PCCitizenTribe tribe = ParseTribe(words[1]);
            switch (words[2])
            {
                case "xp":
                    tribe.TribeExperience.AddExperience(ParseCount(words[3]));
                    Console.WriteLine($"{tribe.GetId()}: xp {tribe.TribeExperience.ExperienceValue}" + (tribe.TribeExperience.CanLevelUp ? ", ready to upgrade" : ""));
                    break;
                case "upgrade":
                    // Committing applies the skill to the first tier not yet committed. Without
                    // such a tier the command fails and reports the current xp.
                    PCCitizenTribeExperienceTier tier = tribe.TribeExperience.FirstUncommittedExperienceTier
                        ?? throw new ArgumentException($"{tribe.GetId()} has no experience tier to commit (xp {tribe.TribeExperience.ExperienceValue})");
                    if (!CitizenManager.TryGetSkillById(words[3], out PCCitizenSkill skill))
                    {
                        throw new ArgumentException($"no skill '{words[3]}' (known: {string.Join(", ", CitizenManager.GetState().SkillsById.Keys)})");
                    }
                    tier.Commit(skill.GetId());
                    Console.WriteLine($"{tribe.GetId()}: level {tribe.TribeExperience.ExperienceLevel}, {skill.GetId()} {tribe.GetSkill(skill.GetId())?.GetLevel()}");
                    break;
                case "leader":
                    // The leader is the first one with that asset id.
                    PCCitizenLeader leader = CitizenManager.GetLeaderByAssetIds(words[3]).FirstOrDefault()
                        ?? throw new ArgumentException($"no leader '{words[3]}'");
                    if (!tribe.TribeLeaderManager.TryChangeTribeLeader(leader))
                    {
                        // The message names the tribe the leader is attached to, or is blank where
                        // leader.Tribe is null.
                        throw new ArgumentException($"{words[3]} already leads {leader.Tribe?.GetId()}");
                    }
                    Console.WriteLine($"{tribe.GetId()}: leader {tribe.TribeLeader.GetAssetId()}");
                    break;
                case "unrest":
                    tribe.TribeUnrest.CONSOLE_SetUnrestTo(ParseCount(words[3]), true);
                    Console.WriteLine($"{tribe.GetId()}: unrest {tribe.TribeUnrest.UnrestValue}");
                    break;
                default:
                    throw new ArgumentException(usage);
            }
        }
    
        /// <summary>
        /// A district by its number in the `citizens` list (1 = first) or by its name.
        /// </summary>
        private PCCluster ParseDistrict(string text)
        {
            // Any integer text is treated only as a position, so "2" with three districts picks
            // the second, while "0" or "4" fails. A district whose name is all digits cannot be
            // picked by name. Names match case-insensitively, and the first match wins.
            List<PCCluster> clusters = ClusterManager.GetClusters().ToList();
            PCCluster cluster = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                ? (number >= 1 && number <= clusters.Count ? clusters[number - 1] : null)
                : clusters.FirstOrDefault(c => string.Equals(c.GetClusterName(), text, StringComparison.OrdinalIgnoreCase));
            return cluster ?? throw new ArgumentException($"no district '{text}' ({clusters.Count} districts; see citizens)");
        }

        /// <summary>
        /// sick &lt;district&gt; &lt;n&gt;: an epidemic starts with n citizens of the district
        /// (PCClusterDiseaseManager.MakeCitizensSick, as the pandemic effect calls it).
        /// </summary>
        private void Sick(string[] words)
        {
            RequireGame();
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: sick <district> <n>");
            }
            PCCluster cluster = ParseDistrict(words[1]);
            // The number that fell sick is the change in the district's sick total, which can
            // differ from n.
            int before = cluster.ClusterCitizenManager.GetTotalSickCitizens();
            cluster.ClusterDiseaseManager.MakeCitizensSick(ParseCount(words[2]), "Host", "", EDiseaseSource.Debug);
            Console.WriteLine($"district {cluster.GetClusterName()}: {cluster.ClusterCitizenManager.GetTotalSickCitizens() - before} fell sick, "
                + $"{cluster.ClusterCitizenManager.GetTotalSickCitizens()} sick, epidemic {(cluster.ClusterDiseaseManager.IsContaminated ? "spreading" : "none")}");
        }

        /// <summary>
        /// cure &lt;district&gt;: the sick citizens of the district are cured (PCCitizenDiseaseManager.Cure).
        /// </summary>
        private void Cure(string[] words)
        {
            RequireGame();
            if (words.Length != 2)
            {
                throw new ArgumentException("usage: cure <district>");
            }
            PCCluster cluster = ParseDistrict(words[1]);
            // The sick list is taken before curing, so the count after it shows how many of those
            // citizens are no longer sick.
            List<PCCitizen> sick = cluster.ClusterCitizenManager.Citizens.Where(c => c.CitizenDiseaseManager.IsSick()).ToList();
            sick.ForEach(c => c.CitizenDiseaseManager.Cure());
            Console.WriteLine($"district {cluster.GetClusterName()}: {sick.Count(c => !c.CitizenDiseaseManager.IsSick())} cured, {cluster.ClusterCitizenManager.GetTotalSickCitizens()} sick");
        }

        /// <summary>
        /// move-citizens &lt;from&gt; &lt;to&gt; &lt;tribe&gt; &lt;n&gt;: PCClusterCitizenManager.TransferCitizens, as the district panel calls it.
        /// Where the target district cannot be reached over land, the game sends them by pier: they walk to the pier it picks for the
        /// source district and sail once all are there; ticks and citizens show them arrive.
        /// </summary>
        private void MoveCitizens(string[] words)
        {
            RequireGame();
            if (words.Length != 5)
            {
                throw new ArgumentException("usage: move-citizens <from district> <to district> <tribe> <n>");
            }
            PCCluster from = ParseDistrict(words[1]);
            PCCluster to = ParseDistrict(words[2]);
            // Compared as the same district object, which both parses return from one cluster
            // list.
            if (from == to)
            {
                throw new ArgumentException("the citizens are in that district already");
            }
            PCCitizenTribe tribe = ParseTribe(words[3]);
            PC.Buildings.PCCreatedStructures structures = Game.Container.Resolve<PCBuildingManager>().GetState().CreatedStructures;
            // The pier list is read before the transfer, and its transfers are printed after it.
            List<PCBuildingFunctionModulePierHandler> piers = structures.Piers.ToList();
            // Across water TransferCitizens sends them from the pier that GetBestFittingPier picks for the source district to
            // the one it picks for the target, and fails after taking them out where either pick is missing.
            if (!to.CenterTile.IsOnAvailableRegion(from.CenterTile))
            {
                // The source pier is picked toward the target's center tile, and the target pier
                // toward the source pier's logistic tile. The first pick that is missing names the
                // district without a pier. This check runs before TransferCitizens so that no
                // citizens are taken out for a transfer that would fail.
                PCBuildingFunctionModulePierHandler fromPier = structures.GetBestFittingPier(from, to.CenterTile);
                PCCluster withoutPier = fromPier == null ? from
                    : structures.GetBestFittingPier(to, fromPier.RootFunction.BuildingInstance.LogisticPoint.Tile) == null ? to : null;
                if (withoutPier != null)
                {
                    throw new ArgumentException($"{to.GetClusterName()} cannot be reached over land from {from.GetClusterName()}, and {withoutPier.GetClusterName()} has no pier");
                }
            }
            // "moved" is the drop in the source count. Over water, citizens leave the source at
            // once but reach the target only after the crossing, so the target count may not rise
            // yet.
            int fromBefore = from.ClusterCitizenManager.Citizens.Count;
            from.ClusterCitizenManager.TransferCitizens(to, new List<Tuple<PCCitizenTribe, int>> { Tuple.Create(tribe, ParseCount(words[4])) });
            Console.WriteLine($"moved {fromBefore - from.ClusterCitizenManager.Citizens.Count}: {from.GetClusterName()} has {from.ClusterCitizenManager.Citizens.Count}, "
                + $"{to.GetClusterName()} has {to.ClusterCitizenManager.Citizens.Count}");
            piers.SelectMany(PierTransfers).ToList().ForEach(Console.WriteLine);
        }

        /// <summary>
        /// The pier's transfers under way: from and to which pier, how many citizens still walk to it and how many are on board.
        /// </summary>
        private static IEnumerable<string> PierTransfers(PCBuildingFunctionModulePierHandler pier)
        {
            // One line per departure under way. Citizens still walking to the pier and those ready
            // on board are counted separately, and the line shows "sailing" only once a transport
            // instance exists.
            return pier.ActiveTransfersDeparturesList.Select(transfer => $"by pier {BuildingName(pier.RootFunction.BuildingInstance)} to pier "
                + $"{BuildingName(transfer.TargetPier.RootFunction.BuildingInstance)} ({transfer.ProvideTargetCluster.GetClusterName()}): "
                + $"{transfer.ProvideIncomingCitizens.Count} walking to the pier, {transfer.ProvideCitizensReadyToTransport.Count} "
                + (transfer.TransportInstance ? "sailing" : "waiting on the pier"));
        }

        /// <summary>
        /// autoassign &lt;district&gt; on|off: PCCitizenWorkforceAutoAssigner.Enabled, as the district panel sets it.
        /// </summary>
        private void AutoAssign(string[] words)
        {
            RequireGame();
            // && binds tighter than ||, so the test refuses a wrong word count or any word other
            // than "on" or "off".
            if (words.Length != 3 || words[2] != "on" && words[2] != "off")
            {
                throw new ArgumentException("usage: autoassign <district> on|off");
            }
            PCCluster cluster = ParseDistrict(words[1]);
            PCCitizenWorkforceAutoAssigner assigner = cluster.ClusterCitizenManager.WorkforceDistributor.WorkforceAutoAssigner;
            // CanEnable gates turning it on only; turning it off is always allowed.
            if (words[2] == "on" && !assigner.CanEnable)
            {
                throw new ArgumentException("autoassign needs the district autonomy law established");
            }
            assigner.Enabled = words[2] == "on";
            Console.WriteLine($"district {cluster.GetClusterName()}: autoassign {(assigner.Enabled ? "on" : "off")}, "
                + $"workers {cluster.ClusterCitizenManager.Citizens.Count(c => c.HasAnyWorkplace)}, idle {cluster.ClusterCitizenManager.IdleCitizens.Count}");
        }
    
        /// <summary>
        /// wall &lt;x1&gt; &lt;y1&gt; &lt;x2&gt; &lt;y2&gt; [...]: a wall through the points splits the district where it closes off an area
        /// (PCClustersDivider.TryAddDividingPoint, RecalculateTilesForWallGroups, ApplyWallSegments, as the wall tool calls them).
        /// </summary>
        private void Wall(string[] words)
        {
            RequireGame();
            // The words must be the command plus x y pairs, so the length is odd and at least 5.
            // For example, 5 words give two points and 7 words give three.
            if (words.Length < 5 || words.Length % 2 == 0)
            {
                throw new ArgumentException("usage: wall <x1> <y1> <x2> <y2> [<x> <y> ...]");
            }
            int before = ClusterManager.GetClusters().Count();
            // The divider is borrowed from the cluster manager and returned in finally on every
            // path, including thrown errors.
            PCClustersDivider divider = ClusterManager.GetNewClustersDivider();
            try
            {
                // Each point is added in turn; a point already on the wall stops the command.
                for (int i = 1; i < words.Length; i += 2)
                {
                    PC.TerrainGrid.PCTerrainGridTile tile = TileAt(words, i, "wall <x1> <y1> <x2> <y2> [<x> <y> ...]");
                    if (!divider.TryAddDividingPoint(tile))
                    {
                        throw new ArgumentException($"{words[i]},{words[i + 1]} is on the wall already");
                    }
                }
                // Segments are computed only after all points are in; an empty result means
                // nothing can be built along them.
                divider.RecalculateTilesForWallGroups();
                if (divider.WallBetweenTwoTilesList.Count == 0)
                {
                    throw new ArgumentException("no wall can stand along these points");
                }
                // Applying the segments is what can split a district; the district count is read
                // again afterwards to report the change.
                divider.ApplyWallSegments();
                PC.TerrainGrid.PCTerrainGridController grid = PC.TerrainGrid.PCTerrainGridController.Instance;
                int after = ClusterManager.GetClusters().Count();
                Console.WriteLine($"wall of {divider.WallSegments.Count} segments; districts {before} -> {after}"
                    + (after == before ? $" (a wall splits a district only where it closes off an area with buildings; walls run along the tiles' top right corners,"
                    + $" so they reach the map's top edge y {grid.GetMaxTileIndexY} and right edge x {grid.GetMaxTileIndexX}, but not the bottom or left edge)" : ""));
            }
            finally
            {
                // If no segments were applied, the divider's points are cleared before release, so
                // a failed wall leaves nothing behind.
                if (divider.WallSegments.Count == 0)
                {
                    divider.Clear();
                }
                ClusterManager.ReleaseNewClustersDivider();
            }
        }
    
        /// <summary>
        /// The citizens holder (shelter or shack) of the building at x y.
        /// </summary>
        private PCBuildingFunctionModuleCitizensHolder HolderAt(string[] words, string usage)
        {
            PCBuildingInstance building = BuildingAt(words, 1, usage);
            // The holder is taken from the active function only, so a building whose current mode
            // houses no one is refused.
            return (building.ActiveFunction as IPCBuildingFunctionModuleCitizensHolderProvider)?.CitizensHolderModule
                ?? throw new ArgumentException($"{building.Building.GetAssetID()} at {words[1]},{words[2]} houses no citizens");
        }

        /// <summary>
        /// lock|unlock &lt;x&gt; &lt;y&gt; [n]: PCBuildingFunctionModuleCitizensHolder.LockSlot/UnlockSlot, as the shelter panel calls them.
        /// </summary>
        private void LockSlots(string[] words, bool lockSlots)
        {
            string usage = $"{words[0]} <x> <y> [n]";
            PCBuildingFunctionModuleCitizensHolder holder = HolderAt(words, usage);
            // Three words lock or unlock one slot, four words give a count, and any other length
            // is a usage error.
            int count = words.Length == 4 ? ParseCount(words[3]) : words.Length == 3 ? 1 : throw new ArgumentException("usage: " + usage);
            // LockSlot or UnlockSlot is called once per slot. The final line shows the resulting
            // slot counts, so calls that had no effect are visible there.
            for (int i = 0; i < count; i++)
            {
                if (lockSlots)
                {
                    holder.LockSlot();
                }
                else
                {
                    holder.UnlockSlot();
                }
            }
            Console.WriteLine($"{holder.UnlockedSlots} of {holder.TotalSlots} slots open, {holder.SlotsInUse} residents");
        }

        /// <summary>
        /// allow &lt;x&gt; &lt;y&gt; &lt;tribe&gt;: PCCitizenTribeFilter.ToggleTribeAllow on the shelter, as its tribe filter toggles it.
        /// </summary>
        private void AllowTribe(string[] words)
        {
            // The holder is resolved before the word count is checked, so bad coordinates are
            // reported first.
            PCBuildingFunctionModuleCitizensHolder holder = HolderAt(words, "allow <x> <y> <tribe>");
            if (words.Length != 4)
            {
                throw new ArgumentException("usage: allow <x> <y> <tribe>");
            }
            PCCitizenTribe tribe = ParseTribe(words[3]);
            // This is a toggle, so running it twice restores the filter; the output states the
            // resulting allowed state.
            holder.CitizenTribeFilter.ToggleTribeAllow(tribe);
            Console.WriteLine($"{tribe.GetId()} {(holder.CitizenTribeFilter.IsTribeAllowed(tribe) ? "allowed" : "not allowed")}; "
                + $"residents {string.Join(" ", holder.AccommodatedCitizens.GroupBy(c => c.Tribe.GetId()).Select(group => $"{group.Key}={group.Count()}"))}");
        }

        /// <summary>
        /// radio &lt;x&gt; &lt;y&gt; [accept|decline|skip]: the immigration handler of the building at x y (a gate); accept or decline
        /// the pending march or entry request (PCBuildingFunctionModuleImmigrationHandler.Accept/DeclineMarchRequest,
        /// Accept/DeclineEntryRequest, as the radio panel calls them), or skip the search or march time (CONSOLE_SkipSearchTime,
        /// CONSOLE_SkipMarchTime). Without an answer it shows the state.
        /// </summary>
        private void Radio(string[] words)
        {
            const string usage = "radio <x> <y> [accept|decline|skip]";
            // Three words only show the state; a fourth must be accept, decline or skip.
            if (words.Length < 3 || words.Length > 4 || words.Length == 4 && words[3] != "accept" && words[3] != "decline" && words[3] != "skip")
            {
                throw new ArgumentException("usage: " + usage);
            }
            PCBuildingInstance building = BuildingAt(words, 1, usage);
            PCBuildingFunctionModuleImmigrationHandler radio = (building.ActiveFunction as IPCBuildingFunctionModuleImmigrationHandlerProvider)?.GetImmigrationHandlerModule()
                ?? throw new ArgumentException($"{building.Building.GetAssetID()} at {words[1]},{words[2]} receives no immigrants");
            // The status is captured before acting, so the skip test and the answer printed below
            // refer to the state that was acted on.
            PCBuildingFunctionModuleImmigrationHandler.ImmigrantsStatus status = radio.CurrentStatus;
            if (words.Length == 4 && words[3] == "skip")
            {
                // The debug console's skips: the search or the march ends at once.
                if (status == PCBuildingFunctionModuleImmigrationHandler.ImmigrantsStatus.Searching) radio.CONSOLE_SkipSearchTime();
                else if (status == PCBuildingFunctionModuleImmigrationHandler.ImmigrantsStatus.Marching) radio.CONSOLE_SkipMarchTime();
                else throw new ArgumentException($"nothing to skip: the radio is {status}");
            }
            else if (words.Length == 4)
            {
                bool accept = words[3] == "accept";
                // The citizen count is taken before answering, so the output shows the effect of
                // accepting.
                int citizens = CitizenManager.GetTotalCitizenCount();
                switch (status)
                {
                    case PCBuildingFunctionModuleImmigrationHandler.ImmigrantsStatus.MarchRequestPending:
                        if (accept) radio.AcceptMarchRequest(); else radio.DeclineMarchRequest();
                        break;
                    case PCBuildingFunctionModuleImmigrationHandler.ImmigrantsStatus.EntryRequestPending:
                        if (accept) radio.AcceptEntryRequest(); else radio.DeclineEntryRequest();
                        break;
                    default:
                        throw new ArgumentException($"nothing to answer: the radio is {status}");
                }
                Console.WriteLine($"{(accept ? "accepted" : "declined")} {status}; citizens {citizens} -> {CitizenManager.GetTotalCitizenCount()}");
            }
            // Printed on every path: after a skip, after an answer or on its own. It shows the
            // status, the incoming group if there is one, and the production points toward the
            // current cycle.
            PCBuildingFunctionModuleImmigrationHandlerIncomingImmigrantsData group = radio.IncomingGroup;
            Console.WriteLine($"radio {radio.CurrentStatus}"
                + (group != null ? $": {group.CitizensCount} {group.Tribe?.GetId()} ({group.GroupSize})" : "")
                + $", {radio.GetProductionSubmodule().ProductionCycle.GetCurrentProductionPoints():0} of {radio.GetProductionSubmodule().GetProductionCyclePoints()} points");
        }

        /// <summary>
        /// services &lt;x&gt; &lt;y&gt;: the services whose range covers the building at x y, as its influence cache holds them
        /// (PCBuildingServicesInfluenceCache.IsInRangeOfService); whether its needed service is provided; and its electricity grid:
        /// a consumer powered by the grid's DistributeEnergy, or a generator with the grid's energy and the buildings it powers.
        /// </summary>
        private void Services(string[] words)
        {
            const string usage = "services <x> <y>";
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: " + usage);
            }
            PCStructureInstance structure = StructureAt(words, 1, usage);
            PCBuildingInstance building = structure.GetStructureContent() as PCBuildingInstance
                ?? throw new ArgumentException($"no finished building at {words[1]},{words[2]}");
            PCBuildingServicesInfluenceCache cache = structure.FunctionsInfluencesCache;
            List<string> lines = new List<string>();
            PCBuildingManagerState buildings = Game.Container.Resolve<PCBuildingManager>().GetState();
            // Every known service is checked against this building's influence cache, and the
            // buildings providing each one in range are listed.
            foreach (PCBuildingService service in buildings.BuildingServiceById.Values)
            {
                if (cache.IsInRangeOfService(service))
                {
                    lines.Add($"served {service.GetId()} by " + string.Join(" ", cache.GetInfluencingFunctions(service).Select(module => BuildingName(module.RootFunction.BuildingInstance))));
                }
            }
            if (building.ActiveFunction.NeededService != null)
            {
                lines.Add($"needs {building.ActiveFunction.NeededService.GetId()}: {(building.ActiveFunction.IsNeededServiceProvided ? "provided" : "not provided")}");
            }
            List<PCElectricityGrid> grids = Game.Container.Resolve<PCElectricityGridsManager>().ElectricityGrids.ToList();
            // The consumer's grid is the first grid whose distribution holds the building. Grids
            // are numbered by their 1-based position in the manager's list, the same numbering the
            // generator line uses.
            PCElectricityGrid consumerGrid = grids.FirstOrDefault(grid => grid.EnergyDistribution.Contains(building));
            if (building.ActiveFunction.NeededService == buildings.ElectricityService)
            {
                // The mode's energy value is printed as its absolute amount.
                lines.Add($"uses {Math.Abs(building.ActiveFunction.Function.RelatedBuildingMode.Asset.Data.Energy)} energy: "
                    + (consumerGrid != null ? $"powered by grid {grids.IndexOf(consumerGrid) + 1}" : "not powered"));
            }
            // A generator's line reads its own grid and lists every building that grid powers.
            if (building.ActiveFunction is IPCBuildingFunctionModuleElectricityServiceProvider generator)
            {
                PCElectricityGrid grid = generator.ElectricityService.ElectricityGrid;
                lines.Add($"generator: provides {generator.ElectricityService.ProvidedEnergy} energy, "
                    + (grid != null ? $"grid {grids.IndexOf(grid) + 1} of {grid.Generators.Count} generators, {grid.CalculateTotalEnergy} energy, powers "
                        + string.Join(" ", grid.EnergyDistribution.Select(BuildingName)) : "no grid"));
            }
            Console.WriteLine($"{BuildingName(building)}: " + (lines.Count == 0 ? "no services in range" : string.Join("; ", lines)));
        }

        /// <summary>
        /// Gives "asset@x,y" from the center tile, the form used in the services and pier lines.
        /// </summary>
        private static string BuildingName(PCBuildingInstance building)
        {
            PC.TerrainGrid.PCTerrainGridTile tile = building.GetStructureInstance().CenterTile;
            return $"{building.Building.GetAssetID()}@{tile.GlobalIndex_X},{tile.GlobalIndex_Y}";
        }
    }
}
