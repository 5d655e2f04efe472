// Stand-in for Unity's Input System package: the callback context that an input action hands to
// its handlers, which the game's items take as an argument.
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
        }
    }
}
