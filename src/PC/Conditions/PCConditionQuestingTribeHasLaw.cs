/*
 * Quest-target condition that checks whether a law is established and applies to the requesting
 * leader's tribe. The law ID comes after the operator. The value before the operator is what that
 * true or false result is compared against by CompareValues. A quest without a requesting leader,
 * or an unknown law ID, fails the condition.
 */
using PC.Citizens;
using PC.Laws;
using PC.Quests;
using IXRANEX;
using Zenject;

namespace PC.Conditions {
    [UnityEngine.CreateAssetMenu(fileName = "ConditionQuestingTribeHasLaw", menuName = "PC/Conditions/QuestingTarget/QuestingTribeHasLaw")]
    public class PCConditionQuestingTribeHasLaw : PCConditionQuestingTarget {
        [Inject] PCLawManager LawManager;
        protected override int RequiredNumberOfValuesBeforeOperator { get { return 1; } }
        protected override int RequiredNumberOfValuesAfterOperator { get { return 1; } }


        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            if (quest.RequestingLeader == null) {
                return false;
            }
            PCCitizenTribe tribe = quest.RequestingLeader.Tribe;
            string lawId = conditionDescription.ValuesAfterOperator[0];
            if (LawManager.GetState().LawsById.TryGetValue(lawId, out PCLaw law)) {
                // Both parts must hold: a law that is established but does not list this tribe
                // among its selected tribes yields false before the comparison is made.
                return CompareValues(law.Established && law.SelectedTribes.Contains(tribe), conditionDescription.ValuesBeforeOperator[0]);
            }
            return false;
        }
        protected override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionQuestContext questContext, PCQuest quest) {
            return 0;
        }
    }
}
