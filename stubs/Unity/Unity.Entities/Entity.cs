// Stand-in for Unity's Entities core types (engine host): entity ids, component markers, component types, attributes and scene GUIDs.
using System;
using System.Globalization;

namespace Unity.Entities
{
    /// <summary>An entity id: indices count up from 1 in creation order and are never reused.</summary>
    public partial struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        internal Entity(int index, int version) { Index = index; Version = version; }

        public static Entity Null => default;

        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    public partial interface IComponentData { }
    public partial interface IBufferElementData { }

    /// <summary>Tag of prefab entities: queries skip them, Instantiate drops the tag on the copies.</summary>
    public partial struct Prefab : IComponentData { }

    /// <summary>Tag of disabled entities: queries skip them.</summary>
    public partial struct Disabled : IComponentData { }

    /// <summary>The entities instantiated and destroyed together with the entity holding this buffer.</summary>
    public partial struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;
    }

    public partial struct ComponentType
    {
        internal Type Type;

        public ComponentType(Type type) { Type = type; }

        public static ComponentType ReadOnly<T>() => new ComponentType(typeof(T));
        public static ComponentType ReadWrite<T>() => new ComponentType(typeof(T));
        public static implicit operator ComponentType(Type type) => new ComponentType(type);
    }

    [Flags]
    public enum TransformUsageFlags
    {
        None = 0,
        Renderable = 1,
        Dynamic = 2,
        WorldSpace = 4,
        NonUniformScale = 8,
        ManualOverride = 16
    }

    [Flags]
    public enum SceneLoadFlags
    {
        NewInstance = 2
    }

    /// <summary>128-bit id of a scene (32 hex digits as text); all zero is invalid.</summary>
    public partial struct Hash128 : IEquatable<Hash128>
    {
        internal uint x, y, z, w;

        public Hash128(uint x, uint y, uint z, uint w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public Hash128(string guid)
        {
            x = y = z = w = 0;
            if (guid == null || guid.Length != 32) return;
            uint[] parts = new uint[4];
            for (int i = 0; i < 4; i++)
                if (!uint.TryParse(guid.Substring(i * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parts[i])) return;
            x = parts[0]; y = parts[1]; z = parts[2]; w = parts[3];
        }

        public bool IsValid => (x | y | z | w) != 0;

        public static bool operator ==(Hash128 a, Hash128 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Hash128 a, Hash128 b) => !(a == b);
        public bool Equals(Hash128 other) => this == other;
        public override bool Equals(object obj) => obj is Hash128 h && this == h;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"{x:x8}{y:x8}{z:x8}{w:x8}";
    }

    // ---------- system ordering ----------

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public partial class UpdateInGroupAttribute : Attribute
    {
        public Type GroupType { get; }
        public bool OrderFirst { get; set; }
        public bool OrderLast { get; set; }
        public UpdateInGroupAttribute(Type groupType) { GroupType = groupType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public partial class UpdateBeforeAttribute : Attribute
    {
        public Type SystemType { get; }
        public UpdateBeforeAttribute(Type systemType) { SystemType = systemType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public partial class UpdateAfterAttribute : Attribute
    {
        public Type SystemType { get; }
        public UpdateAfterAttribute(Type systemType) { SystemType = systemType; }
    }

    /// <summary>Keeps the system out of the default world.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public partial class DisableAutoCreationAttribute : Attribute { }

    // ---------- IJobEntity filters ----------

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public partial class WithAllAttribute : Attribute
    {
        public Type[] Types { get; }
        public WithAllAttribute(params Type[] types) { Types = types; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public partial class WithNoneAttribute : Attribute
    {
        public Type[] Types { get; }
        public WithNoneAttribute(params Type[] types) { Types = types; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public partial class WithAbsentAttribute : Attribute
    {
        public Type[] Types { get; }
        public WithAbsentAttribute(params Type[] types) { Types = types; }
    }

    /// <summary>Marks the int parameter of an IJobEntity Execute that receives the entity's index in the query.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public partial class EntityIndexInQueryAttribute : Attribute { }
}
