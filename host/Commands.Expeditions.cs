using System;
using System.Collections.Generic;
using System.Linq;
using PC;
using PC.Buildings;
using PC.Citizens;
using PC.TerrainGrid;

namespace Host
{
    /// <summary>
    /// The expeditions' commands: the calls that the radio's expedition panel and the move tool make.
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// What each slot's last expedition brought back, as the game's return summary told it.
        /// </summary>
        private readonly Dictionary<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot, string> ExpeditionReturns =
            new Dictionary<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot, string>();

        partial void AddExpeditionCommands()
        {
            JobCommands["expedition"] = Expedition;
            JobCommands["camp"] = Camp;
            // A loaded game's slots are new ones: the host listens to each as it listens to a slot it sends.
            Game.GameManager.EventGameStarting += () => Game.GameManager.EventGameReadyToPlay += () =>
            {
                foreach (PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot slot in Game.Container.Resolve<PCBuildingManager>().GetState()
                    .CreatedStructures.ExpeditionHandlersInstances.SelectMany(handler => handler.ExpeditionSlots))
                {
                    slot.EventNonSerializedExpeditionReturned += ExpeditionReturned(slot);
                }
            };
        }

        /// <summary>
        /// expedition &lt;x&gt; &lt;y&gt; [&lt;tx&gt; &lt;ty&gt; &lt;tribe&gt;:&lt;n&gt;[,...] &lt;days&gt; | cancel [slot] | return [slot]]:
        /// the expedition slots of the radio at x y. A new expedition takes a free slot (CreateExpeditionInFreeSlot), gets its
        /// crew and rations (SetupExpeditionRequirements), then its destination from the move tool (SetExpeditionDestination);
        /// cancel and return are CancelExpedition and RequestExpeditionReturn. Without more it shows the slots.
        /// </summary>
        private void Expedition(string[] words)
        {
            const string usage = "usage: expedition <x> <y> [<tx> <ty> <tribe>:<n>[,<tribe>:<n>] <days> | cancel [slot] | return [slot]]";
            PCBuildingInstance building = BuildingAt(words, 1, usage);
            PCBuildingFunctionModuleExpeditionHandler handler = (building.ActiveFunction as IPCBuildingFunctionModuleExpeditionHandlerProvider)?.ExpeditionHandlerModule
                ?? throw new ArgumentException($"{building.Building.GetAssetID()} at {words[1]},{words[2]} sends no expeditions");
            List<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot> slots = handler.ExpeditionSlots.ToList();
            if (words.Length == 4 || words.Length == 5)
            {
                bool cancel = words[3] == "cancel";
                if (!cancel && words[3] != "return")
                {
                    throw new ArgumentException(usage);
                }
                PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot slot = words.Length == 5
                    ? slots.ElementAtOrDefault(ParseCount(words[4]) - 1) ?? throw new ArgumentException($"no slot {words[4]} (the radio has {slots.Count})")
                    : slots.FirstOrDefault(s => cancel ? s.CanCancelExpedition && s.IsInUse : s.CanReturn);
                if (cancel)
                {
                    if (slot == null || !slot.CanCancelExpedition || !slot.IsInUse)
                    {
                        throw new ArgumentException("no expedition to cancel: only one being prepared can be cancelled");
                    }
                    slot.CancelExpedition();
                }
                else
                {
                    if (slot == null || !slot.CanReturn)
                    {
                        throw new ArgumentException("no expedition to call back: none is out, or it is called back already");
                    }
                    slot.RequestExpeditionReturn();
                }
            }
            else if (words.Length == 7)
            {
                PCTerrainGridTile target = TileAt(words, 3, usage);
                Dictionary<PCCitizenTribe, int> crew = new Dictionary<PCCitizenTribe, int>();
                foreach (string part in words[5].Split(','))
                {
                    string[] pair = part.Split(':');
                    if (pair.Length != 2)
                    {
                        throw new ArgumentException(usage);
                    }
                    PCCitizenTribe tribe = ParseTribe(pair[0]);
                    crew[tribe] = (crew.TryGetValue(tribe, out int count) ? count : 0) + ParseCount(pair[1]);
                }
                int days = ParseCount(words[6]);
                PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot slot = handler.CreateExpeditionInFreeSlot()
                    ?? throw new ArgumentException($"no free expedition slot (the radio has {slots.Count})");
                // The game tells why it refuses the setup in a warning; the panel shows it, and closing it cancels the slot.
                string warning = EngineLogOf(() => slot.SetupExpeditionRequirements(crew, days));
                if (slot.CanceledOnSetup)
                {
                    slot.CancelExpedition();
                    throw new ArgumentException("expedition not sent: " + warning.Replace("Warning: ", "").Trim());
                }
                MoveTo(slot.SetExpeditionDestination, target);
                slot.EventNonSerializedExpeditionReturned -= ExpeditionReturned(slot);
                slot.EventNonSerializedExpeditionReturned += ExpeditionReturned(slot);
            }
            else if (words.Length != 3)
            {
                throw new ArgumentException(usage);
            }
            Console.WriteLine(string.Join("\n", slots.Select((s, i) => $"slot {i + 1}: " + SlotReport(s))));
        }

        private readonly Dictionary<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot, Action<PCExpeditionReturnModel>> ReturnListeners =
            new Dictionary<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot, Action<PCExpeditionReturnModel>>();

        /// <summary>
        /// The slot's listener of the game's return summary (as the return screen reads it: the set is gone after the event).
        /// </summary>
        private Action<PCExpeditionReturnModel> ExpeditionReturned(PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot slot)
        {
            if (!ReturnListeners.TryGetValue(slot, out Action<PCExpeditionReturnModel> listener))
            {
                listener = model => ExpeditionReturns[slot] = $"{model.TravellersModel.Sum(t => t.Item2.Count) + model.WorkersModel.Count} citizens back in "
                    + $"{model.DestinationDistrict.GetClusterName()} ({model.WorkersModel.Count} crew), resources "
                    + string.Join(" ", model.StandardResourceSet.ValueByResource.Select(pair => $"{pair.Key.GetId()}*{pair.Value}"));
                ReturnListeners[slot] = listener;
            }
            return listener;
        }

        private string SlotReport(PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot slot)
        {
            PCMovingBuildingInstance moving = slot.RelatedExpeditionBuildingMovingInstance;
            PCBuildingInstance camp = Game.Container.Resolve<PCBuildingManager>().GetState().CreatedStructures.ScavengersCamps
                .FirstOrDefault(c => (c.ActiveFunction as PCBuildingFunctionScavengerCamp)?.RelatedExpeditionSlot == slot);
            string text = slot.IsInUse ? "in use" : "free";
            if (slot.HasInitialData)
            {
                PCCitizenWorkforce crew = slot.GetPrimaryWorkforce();
                text += $", preparing {slot.PreparationProgress:P0}, crew {crew.GetTotalWorkforceCount()} ({crew.GetWorkingWorkforceCount()} at the radio)";
            }
            if (moving != null && (!moving.IsInExpeditionPreparationPhase || slot.IsInUse))
            {
                text += ", " + MovingReport(moving);
            }
            if (camp != null)
            {
                text += $", camp at {camp.LogisticPoint.Tile.GlobalIndex_X},{camp.LogisticPoint.Tile.GlobalIndex_Y}: workers {camp.GetPrimaryWorkforce().GetTotalWorkforceCount()}";
            }
            text += slot.ReturnRequested ? ", called back" : "";
            return text + (ExpeditionReturns.TryGetValue(slot, out string back) ? $"; last return: {back}" : "");
        }

        private static string MovingReport(PCMovingBuildingInstance moving)
        {
            PCTerrainGridTile tile = moving.PositionManager.LastEnteredTile;
            PCTerrainGridTile target = moving.ConstructionCommand?.GetStructureInstance()?.CenterTile;
            string where = moving.IsInExpeditionPreparationPhase ? "waiting" : moving.PositionManager.PositionChangeCommand.IsRunning ? "moving"
                : moving.DeconstructionCommand && !moving.DeconstructionCommand.IsDeconstructionFinished() ? $"packing {moving.DeconstructionCommand.GetProductionProgress():P0}"
                : moving.IsDuringConstruction ? $"unpacking {moving.ConstructionCommand.GetProductionProgress():P0}" : "stopped";
            return $"{moving.Building.GetAssetID()} {where} at {tile?.GlobalIndex_X},{tile?.GlobalIndex_Y}"
                + (target != null ? $" for {target.GlobalIndex_X},{target.GlobalIndex_Y}" : "")
                + $", crew {moving.GetPrimaryWorkforce().GetTotalWorkforceCount()} ({moving.GetPrimaryWorkforce().GetWorkingWorkforceCount()} at work), travellers {moving.Travelers.Count}"
                + ", stock " + string.Join(" ", moving.LocalStock.Select(pair => $"{pair.Key.GetId()}*{pair.Value}"));
        }

        /// <summary>
        /// The move tool: asked for a target (RequestBuildingMove), it lays out the building at the target tile and sends the
        /// moving building there, as the encampment's relocation does; a standing building first gets its moving building.
        /// </summary>
        private void MoveTo(Action request, PCTerrainGridTile target)
        {
            PCTerrainGridController grid = PCTerrainGridController.Instance;
            string refused = null;
            void Place(IPCMovableBuilding movable)
            {
                if (!grid.IsAvailableAreaForNewObject(movable.Building, target.CenterPosition, false, false, 0, 0, checkRegionAvailability: false))
                {
                    refused = $"{movable.Building.GetAssetID()} cannot stand at {target.GlobalIndex_X},{target.GlobalIndex_Y} (tiles taken or unfit ground)";
                    (movable as PCMovingBuildingInstance)?.CancelSettingNewTarget();
                    return;
                }
                PCMovingBuildingInstance moving = movable as PCMovingBuildingInstance;
                if (moving == null)
                {
                    moving = Factory.Create<PCMovingBuildingInstance>();
                    moving.Initialize((PCBuildingInstance)movable);
                }
                // As the moving building's own stops do: the site waits, without materials, until the building arrives.
                moving.Move(Game.Container.Resolve<PCWorldObjectController>().CreateNewStructureAtTile(movable.Building, target,
                    checkRegionAvailability: false, autorunConstruction: false, useMaterials: false, relatedMovingBuilding: moving));
            }
            grid.EventBuildingMoveRequested += Place;
            try
            {
                request();
            }
            finally
            {
                grid.EventBuildingMoveRequested -= Place;
            }
            if (refused != null)
            {
                throw new ArgumentException(refused);
            }
        }

        /// <summary>
        /// camp [&lt;x&gt; &lt;y&gt; &lt;tx&gt; &lt;ty&gt;]: the camp at x y packs up and moves to tx ty (RequestBuildingMove, then
        /// PCMovingBuildingInstance.Move); a camp on its way, last seen at x y, is sent to a new target (SetNewTarget).
        /// Without more it shows the camps on the move: packing, moving, unpacking.
        /// </summary>
        private void Camp(string[] words)
        {
            const string usage = "usage: camp [<x> <y> <tx> <ty>]";
            RequireGame();
            if (words.Length == 5)
            {
                PCTerrainGridTile from = TileAt(words, 1, usage);
                PCTerrainGridTile target = TileAt(words, 3, usage);
                PCMovingBuildingInstance moving = Game.Container.Resolve<PCBuildingManager>().GetState().CreatedStructures.MovingBuildings
                    .FirstOrDefault(m => !m.IsInExpeditionPreparationPhase && m.PositionManager.LastEnteredTile == from);
                if (moving != null)
                {
                    MoveTo(moving.SetNewTarget, target);
                }
                else
                {
                    PCBuildingInstance building = BuildingAt(words, 1, usage);
                    if (!building.Building.IsMovable)
                    {
                        throw new ArgumentException($"{building.GetAssetID()} at {words[1]},{words[2]} cannot move");
                    }
                    MoveTo(() => PCTerrainGridController.Instance.RequestBuildingMove(building), target);
                }
            }
            else if (words.Length != 1)
            {
                throw new ArgumentException(usage);
            }
            List<PCMovingBuildingInstance> camps = Game.Container.Resolve<PCBuildingManager>().GetState().CreatedStructures.MovingBuildings
                .Where(m => !m.IsInExpeditionPreparationPhase).ToList();
            Console.WriteLine(camps.Count == 0 ? "no camp is on the move" : string.Join("\n", camps.Select(MovingReport)));
        }
    }
}
