// Stand-in for Unity's uGUI (engine host): a Text component that keeps the string the game sets.
namespace UnityEngine.UI
{
    public partial class Text : MonoBehaviour
    {
        public virtual string text { get; set; }
    }
}
