/*
 * Holds per-enemy-type spawn settings edited in the inspector and exposes them clamped: weight and
 * cost are at least 1, and the group minimum is at least 1.
 */
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;

[DisallowMultipleComponent]
public class EnemyEntry : MonoBehaviour
{
    [SerializeField, Tooltip("Relative Spawn-Gewichtung (höher = häufiger)")]
    private int weight = 10;

    [SerializeField, Tooltip("Ab diesem ThreatLevel darf der Typ erscheinen")]
    private int threatMin = 0;

    [SerializeField, Tooltip("Gruppengröße (min/max)")]
    private Vector2Int groupSize = new Vector2Int(1, 3);

    [SerializeField, Tooltip("Budget-Kosten pro Einheit (>=1)")]
    private int cost = 1;

    // --- Stabile Min/Max-Zugriffe ---
    public int Weight       => Mathf.Max(1, this.weight);
    public int ThreatMin    => this.threatMin;
    /// <summary>
    /// The maximum is compared against the raw minimum, so an inspector value of (3, 1) yields (3,
    /// 3) and a reversed range collapses to its minimum.
    /// </summary>
    public Vector2Int GroupSize => new Vector2Int(Mathf.Max(1, this.groupSize.x), Mathf.Max(this.groupSize.x, this.groupSize.y));
    public int Cost         => Mathf.Max(1, this.cost);
}
