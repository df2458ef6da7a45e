// Stand-in for the Unity engine's WaitForSecondsRealtime (UnityEngine): suspends a coroutine for unscaled time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float WaitTime;
        private float WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            WaitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (WaitUntilTime < 0f)
                {
                    WaitUntilTime = Time.realtimeSinceStartup + WaitTime;
                }
                bool waiting = Time.realtimeSinceStartup < WaitUntilTime;
                if (!waiting)
                {
                    WaitUntilTime = -1f;
                }
                return waiting;
            }
        }
    }
}
