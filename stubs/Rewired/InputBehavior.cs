// Stand-in for Rewired's InputBehavior (Rewired): per-player input tuning; it keeps the values set on it.
namespace Rewired
{
    public class InputBehavior
    {
        public float mouseXYAxisSensitivity { get; set; } = 1f;
    }
}
