// Stand-in for Unity.Assertions (engine host): the namespace the scripts import; no check is called by them.
namespace Unity.Assertions
{
    public static partial class Assert { }
}
