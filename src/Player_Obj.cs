using UnityEngine;

/// <summary>
/// Movement settings of the player: speed per pose, crouch depth steps and jump.
/// </summary>
[CreateAssetMenu(menuName = "Player/Player Settings")]
public class Player_Obj : ScriptableObject
{
    [Header("Speeds (m/s)")]
    public float speed_run = 4f;
    public float speed_walk = 2f;
    public float speed_crouch = 1.5f;
    public float speed_crawl = 0.75f;
    public float speed_sprint = 6f;
    public float speed_jump = 4f;

    [Header("Crouch")]
    [Min(1)] public int crouch_steps = 10;

    [Header("Jump")]
    [Tooltip("Upward speed at the start of a jump.")]
    public float jump_height = 5f;
    [Tooltip("Extra gravity factor over the time since the jump started, added to normal gravity.")]
    [SerializeField] private AnimationCurve jump_gravity = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f));

    /// <summary>
    /// Factor of the extra gravity at jumpTime seconds into the jump: none while rising at first,
    /// up to one more gravity for a quicker fall.
    /// </summary>
    public float Jump_Gravity(float jumpTime) => jump_gravity.Evaluate(jumpTime);
}
