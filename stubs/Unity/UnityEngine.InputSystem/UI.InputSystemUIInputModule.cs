// Stand-in for Unity's Input System UI namespace (engine host): the UI input module type, no behaviour here (UI Toolkit gets the pointer from Host.Devices).
namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : MonoBehaviour { }
}
