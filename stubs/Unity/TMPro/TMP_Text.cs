// Stand-in for Unity's TextMeshPro (engine host): the text base type, empty, so the TMPro namespace exists for the game's usings.
namespace TMPro
{
    public abstract partial class TMP_Text { }
}
