// Stand-in for Rewired's Controller (Rewired): an input device, known by its type.
namespace Rewired
{
    public class Controller
    {
        public Controller(ControllerType type)
        {
            this.type = type;
        }

        public ControllerType type { get; }
    }
}
