using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Visibility of an object from the main camera or a point of view: nine sample points of its
/// collider bounds (centre and corners pulled slightly inward) are tested for range, field of view
/// and a free line of sight (the first collider a ray hits must belong to the object).
/// </summary>
public class VisibilityCheck : MonoBehaviour
{
    public static VisibilityCheck Instance { get; private set; }

    [Tooltip("How far the corner samples are pulled toward the centre (0 = on the bounds).")]
    [SerializeField, Range(0f, 1f)] private float inset = 0.1f;

    void Awake()
    {
        Instance = this;
    }

    public bool IsVisible(GameObject item) => IsPercentage(item) > 0f;

    public bool IsVisibleFromPoint(GameObject item, GameObject pov, float range, float fov)
        => IsPercentageFromPoint(item, pov, range, fov) > 0f;

    /// <summary>Percent (0..100) of the sample points the main camera sees.</summary>
    public float IsPercentage(GameObject item)
    {
        Camera cam = Camera.main;
        if (cam == null) return 0f;
        return Percentage(item, cam.transform, cam.farClipPlane, cam.fieldOfView);
    }

    /// <summary>Percent (0..100) of the sample points seen from pov within range and fov (degrees).</summary>
    public float IsPercentageFromPoint(GameObject item, GameObject pov, float range, float fov)
        => Percentage(item, pov.transform, range, fov);

    private float Percentage(GameObject item, Transform pov, float range, float fov)
    {
        List<Vector3> points = SamplePoints(item);
        int seen = 0;
        foreach (Vector3 point in points)
            if (Sees(pov, point, item.transform, range, fov))
                seen++;
        return 100f * seen / points.Count;
    }

    private bool Sees(Transform pov, Vector3 point, Transform item, float range, float fov)
    {
        Vector3 toPoint = point - pov.position;
        float distance = toPoint.magnitude;
        if (distance > range) return false;
        if (distance > 0f && Vector3.Angle(pov.forward, toPoint) > fov * 0.5f) return false;

        if (Physics.Raycast(pov.position, toPoint.normalized, out RaycastHit hit, distance))
            return hit.transform == item || hit.transform.IsChildOf(item);
        return true;
    }

    private List<Vector3> SamplePoints(GameObject item)
    {
        var points = new List<Vector3>();
        Collider[] colliders = item.GetComponentsInChildren<Collider>();
        if (colliders.Length == 0)
        {
            points.Add(item.transform.position);
            return points;
        }

        Bounds bounds = colliders[0].bounds;
        for (int i = 1; i < colliders.Length; i++)
            bounds.Encapsulate(colliders[i].bounds);

        Vector3 c = bounds.center;
        Vector3 e = bounds.extents * (1f - inset);
        points.Add(c);
        for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    points.Add(c + new Vector3(e.x * x, e.y * y, e.z * z));
        return points;
    }
}
