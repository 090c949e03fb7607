/*
 * Gets a managed component object from an entity and returns false instead of throwing when the
 * component is missing, the lookup throws or the result is null.
 */
using Unity.Entities;
using UnityEngine;

public static class EntityManagerExtensions
{
    public static bool TryGetComponentObjectSafe<T>(this EntityManager em, Entity entity, out T obj)
        where T : UnityEngine.Object
    {
        obj = default;

        if (!em.HasComponent<T>(entity))
            return false;

        try
        {
            obj = em.GetComponentObject<T>(entity);
            // Unity's != also treats destroyed objects as null. obj keeps the fetched reference
            // even when this returns false.
            return obj != null;
        }
        catch
        {
            return false;
        }
    }
}
