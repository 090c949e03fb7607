// Stand-in for Unity.Burst (engine host): the Burst marker attribute; code runs as plain .NET here.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public partial class BurstCompileAttribute : Attribute { }
}

namespace Unity.Burst.Intrinsics
{
    /// <summary>Empty: the scripts only import this namespace.</summary>
    public partial struct v128 { }
}
