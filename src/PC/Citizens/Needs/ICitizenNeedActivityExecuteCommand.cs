/*
 * Command contract for carrying out one citizen need activity. Initialize receives the activity
 * instance, fulfillment instance, target building and citizen, and Execute takes a citizen as
 * well. HandlePhaseChange is fed phase names by string, and the outcome is reported through either
 * the completed or the interrupted event. The command can be locked, given a scriptable-object
 * parent, have its usage slots replaced, and is disposed explicitly.
 */
using System;
using PC.Logistics;

namespace PC.Citizens.Needs
{
    public interface ICitizenNeedActivityExecuteCommand
    {
        event Action EventActivityCompleted;
        event Action EventActivityInterrupted;
        void Initialize(PCCitizenActivityInstance activity, PCCitizenFulfillmentInstance fulfillmentInstance, PCStructureInstance activityTargetBuilding, PCCitizen executor);
        void Execute(PCCitizen executor);
        void HandlePhaseChange(string phaseName);
        void Dispose();
        bool IsLocked { get; set; }
        bool IsCompleted { get; }
        void SetParent(IXRANEX.VMScriptableObject parent);
        void Interrupt();
        PCCitizenActivityInstance ActivityInstance { get; set; }
        PCCitizenFulfillmentInstance GetFulfillmentInstance { get; }
        PCStructureContentUsageSlots RelatedUsageSlots { get; }
        void OverrideUsageSlots(PCStructureContentUsageSlots slots);
        PCCitizen GetExecutor { get; }
    }
}
