using PC.Citizens;
using PC.Citizens.Needs;
using System;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Statistics
{
    //This not what you think it is
    //It is a general class regarding statistics on running continous values 
    //For now it onlyncontains unrest, but technically it could contains influence, day duration, annoyance ect.
    public class PCStatisticsManager : VMSerializableScriptableObject
    {
        public enum StatusticValueType { Unrest }

        #region fields

        /// <summary>
        /// All arrays are sized by the enum length and indexed by the enum value, so a new
        /// StatusticValueType gets its own slot.
        /// </summary>
        [SerializeField] int[] TimeOfLastRecord = new int[Enum.GetValues(typeof(StatusticValueType)).Length];
        [SerializeField] float[] LastRecordedValue = new float[Enum.GetValues(typeof(StatusticValueType)).Length];
        [SerializeField] float[] IntegralValue = new float[Enum.GetValues(typeof(StatusticValueType)).Length];
        #endregion

        #region ZenjectInjection

        [Inject] private ITimeManager TimeManager;
        [Inject] private PCCitizenManager CitizenManager;



        #endregion

        public PCStatisticsManager Initialize()
        {
            CitizenManager.GetState().EventTribeUnrestChanged += OnTribeUnrestChanged;

            return this;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        #region EventHandling
        /// <summary>
        /// The event's tribe and value are not used; the city-wide average unrest is sampled
        /// instead.
        /// </summary>
        private void OnTribeUnrestChanged(PCCitizenTribe tribe, int value)
        {
            RecordValue(StatusticValueType.Unrest, CitizenManager.GetCurrentAverageUnrest());
        }
        #endregion

        /// <summary>
        /// Adds the previous value times the ticks it held, like a step function. For example,
        /// value 2 held from tick 10 to 15 adds 10 to the integral.
        /// </summary>
        private void RecordValue(StatusticValueType type, float value)
        {
            var typeIndex = (int)type;
            var currentTime = TimeManager.CurrentTick;

            //I need to calculate the following
            // I will use the Riemann's Rule
            //-ValueSum(t) += DeltaT * ValueSum(t-Dt)

            //Added this iteration value
            IntegralValue[typeIndex] += (currentTime - TimeOfLastRecord[typeIndex]) * LastRecordedValue[typeIndex];

            //Doing this else we find a mean between last and current value wich is not accurate to the subdivision
            LastRecordedValue[typeIndex] = value;
            TimeOfLastRecord[typeIndex] = currentTime;
        }



        public float GetAvarageValue(StatusticValueType type)
        {
            var typeIndex = (int)type;
            var currentTime = TimeManager.CurrentTick;


            // At tick 0 the division would be by zero, so the last value is returned.
            if (currentTime == 0)
                return LastRecordedValue[typeIndex];


            // Includes the still-open interval since the last record. For example, an integral of
            // 10, the value 4 held since tick 15, and now at tick 20 gives (10 + 5*4)/20 = 1.5.
            return (IntegralValue[typeIndex] + (currentTime - TimeOfLastRecord[typeIndex]) * LastRecordedValue[typeIndex]) / currentTime;
        }

        
    }
}
