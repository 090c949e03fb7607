// Stand-in for Unity.Jobs (engine host): jobs run at once on the main thread, so a handle is always complete.
namespace Unity.Jobs
{
    public partial struct JobHandle
    {
        public void Complete() { }
    }
}
