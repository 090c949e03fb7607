// Stand-in for Unity's scene deserializer (engine host): sets a field by name, private or inherited, as scene loading does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Host
{
    public static partial class Serializer
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Sets field (or the backing field of an auto-property of that name); numbers, enums, arrays and lists are converted to the field's type.</summary>
        public static void Set(object target, string field, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, All) ?? t.GetField("<" + field + ">k__BackingField", All);
                if (f != null) { f.SetValue(target, Convert(value, f.FieldType)); return; }
                // Unlike Unity's scene loading, which writes only serialized fields, this sets any
                // field of that name, and if there is none it falls back to the setter of a
                // writable property.
                var p = t.GetProperty(field, All);
                if (p != null && p.CanWrite) { p.SetValue(target, Convert(value, p.PropertyType)); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, value);
            if (value is IEnumerable items && !(value is string))
            {
                var elem = type.IsArray ? type.GetElementType()
                    : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
                if (elem != null)
                {
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                    foreach (var x in items) list.Add(Convert(x, elem));
                    if (!type.IsArray) return list;
                    var arr = Array.CreateInstance(elem, list.Count);
                    list.CopyTo(arr, 0);
                    return arr;
                }
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return value;
        }
    }
}
