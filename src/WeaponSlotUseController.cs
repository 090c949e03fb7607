using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Moves weapons between holster anchors and hand anchors with a short tween. Hand state lives in
/// primaryItem, rightHandItem and leftHandItem; a primary weapon fills all three at once, and
/// EquipmentSlot.Head serves as the "no slot" marker in every slot field.
/// </summary>
public class WeaponSlotUseController : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private PlayerInventory playerInventory;
    [SerializeField] private EquipmentAnchorSet anchors;

    [Header("Animation")]
    [SerializeField] private float drawDuration = 0.15f;
    [SerializeField] private AnimationCurve drawCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("Runtime State (Debug)")]
    [SerializeField] private Item primaryItem;      // Waffe in der Hand (primär)
    [SerializeField] private EquipmentSlot primarySlot;
    [SerializeField] private Item rightHandItem;    // Optional: Waffe rechte Hand
    [SerializeField] private EquipmentSlot rightHandSlot;
    [SerializeField] private Item leftHandItem;     // Optional: Waffe linke Hand
    [SerializeField] private EquipmentSlot leftHandSlot;

    private Transform RightHandAnchor => anchors != null ? anchors.HandSlotR : null;
    private Transform LeftHandAnchor => anchors != null ? anchors.HandSlotL : null;

    /// <summary>
    /// Per-item tween bookkeeping, so a new move on the same item cancels its running one instead
    /// of fighting it.
    /// </summary>
    private class ItemState
    {
        public bool inHand;
        public System.Threading.CancellationTokenSource cts;
    }

    private System.Collections.Generic.Dictionary<Item, ItemState> itemStates = new System.Collections.Generic.Dictionary<Item, ItemState>();
    private Task useTask;

    /// <summary>
    /// P_A/B -> Primär-Waffen A/B (können beide in die Hand genommen werden)
    /// S_A/B -> Sekundär-Waffen A/B (können nur einzeln in die Hand genommen werden)
    /// Mappin: 1/2 P_A/B, 3/4 S_A/B
    /// </summary>
    [Tooltip("Mappin: \n 1/2 P_A/B \n 3/4 S_A/B")]
    public void OnUse(int index)
    {
        // Fire-and-forget: exceptions in the handler are not observed here; a press while a move
        // is still awaiting is ignored.
        if (useTask == null || useTask.IsCompleted) useTask = HandleUseAsync(index);
    }

    private async Task HandleUseAsync(int index)
    {
        // Without inventory or anchors no slot or anchor can be resolved, so every index is
        // ignored.
        if (playerInventory == null || anchors == null)
            return;

        switch (index)
        {
            case 1: // P_A
                await UsePrimaryAsync(EquipmentSlot.PrimaryA);
                break;
            case 2: // P_B
                await UsePrimaryAsync(EquipmentSlot.PrimaryB);
                break;
            case 3: // S_A - rechte Hand (oder beide Hände frei)
                await UseSecondaryRightAsync(EquipmentSlot.SecondaryA);
                break;
            case 4: // S_B - linke Hand (separater Platz)
                await UseSecondaryLeftAsync(EquipmentSlot.SecondaryB);
                break;
            default:
                Debug.LogWarning($"WeaponSlotUseController.OnUse: Unsupported index {index}");
                break;
        }
    }

    // --- Primär-Waffen (P_A/B) ---

    private async Task UsePrimaryAsync(EquipmentSlot slot)
    {
        var item = playerInventory.Get(slot);
        if (item == null)
            return;

        var holsterAnchor = anchors.GetAnchor(slot);
        var handAnchor = RightHandAnchor;

        if (!holsterAnchor || !handAnchor)
            return;

        // State is fetched before any await so the same ItemState is shared with any move already
        // running on this item.
        var state = GetState(item);

        // Fall 1: diese Primärwaffe ist gerade in der Hand -> zurück in Holster
        if (primaryItem == item && primarySlot.Equals(slot))
        {
            // Holstering a primary also clears both hand fields, since drawing a primary sets them
            // to the same item.
            await MoveItemAsync(item.transform, handAnchor, holsterAnchor, state, false);
            primaryItem = null;
            primarySlot = EquipmentSlot.Head;
            // Auch sekundäre Waffen zurücksetzen
            rightHandItem = null;
            rightHandSlot = EquipmentSlot.Head;
            leftHandItem = null;
            leftHandSlot = EquipmentSlot.Head;
        }
        else
        {
            // Fall 2: eine andere Primärwaffe (oder anderes Item) ist in der Hand -> aktuelle zurück ins Holster
            if (primaryItem != null)
            {
                // The previous primary is holstered first and awaited, so only one weapon animates
                // toward the right hand at a time.
                var oldHolster = anchors.GetAnchor(primarySlot);
                if (oldHolster && RightHandAnchor)
                {
                    var oldState = GetState(primaryItem);
                    await MoveItemAsync(primaryItem.transform, RightHandAnchor, oldHolster, oldState, false);
                }
                // Fields are cleared even if an anchor was missing, so state never points at a
                // weapon that could not be moved back; both hands held the primary too.
                primaryItem = rightHandItem = leftHandItem = null;
                primarySlot = rightHandSlot = leftHandSlot = EquipmentSlot.Head;
            }

            // Sekundäre zurück ins jeweilige Holster
            if (rightHandItem != null)
            {
                var secHolster = anchors.GetAnchor(rightHandSlot);
                if (secHolster && RightHandAnchor)
                {
                    var secState = GetState(rightHandItem);
                    await MoveItemAsync(rightHandItem.transform, RightHandAnchor, secHolster, secState, false);
                }
                rightHandItem = null;
                rightHandSlot = EquipmentSlot.Head;
            }

            // Only a separate left-hand weapon is left here; a primary's hand fields were cleared
            // with it above.
            if (leftHandItem != null)
            {
                var secHolster = anchors.GetAnchor(leftHandSlot);
                if (secHolster && LeftHandAnchor)
                {
                    var secState = GetState(leftHandItem);
                    await MoveItemAsync(leftHandItem.transform, LeftHandAnchor, secHolster, secState, false);
                }
                leftHandItem = null;
                leftHandSlot = EquipmentSlot.Head;
            }

            // Primärwaffe aus Holster in beide Hände (beide auf RightHandAnchor)
            await MoveItemAsync(item.transform, holsterAnchor, handAnchor, state, true);
            primaryItem = item;
            primarySlot = slot;
            rightHandItem = item;
            rightHandSlot = slot;
            leftHandItem = item;
            leftHandSlot = slot;
        }
    }

    // --- Sekundär-Waffen (S_A/B) ---

    /// <summary>
    /// S_A - Sekundärwaffe in rechter Hand (oder beide Hände frei)
    /// </summary>
    private async Task UseSecondaryRightAsync(EquipmentSlot slot)
    {
        var item = playerInventory.Get(slot);
        if (item == null)
            return;

        var holsterAnchor = anchors.GetAnchor(slot);
        var handAnchor = RightHandAnchor;

        if (!holsterAnchor || !handAnchor)
            return;

        var state = GetState(item);

        // Wenn Primärwaffe in der Hand ist, diese zurück ins Holster
        if (primaryItem != null)
        {
            var primHolster = anchors.GetAnchor(primarySlot);
            if (primHolster && RightHandAnchor)
            {
                var primState = GetState(primaryItem);
                await MoveItemAsync(primaryItem.transform, RightHandAnchor, primHolster, primState, false);
            }
            primaryItem = null;
            primarySlot = EquipmentSlot.Head;
            // Beide Hände frei nach Primärwaffe
            rightHandItem = null;
            rightHandSlot = EquipmentSlot.Head;
            leftHandItem = null;
            leftHandSlot = EquipmentSlot.Head;
        }

        // Fall 1: diese S_A-Waffe ist gerade in der rechten Hand -> zurück in Holster
        if (rightHandItem == item && rightHandSlot.Equals(slot))
        {
            await MoveItemAsync(item.transform, handAnchor, holsterAnchor, state, false);
            rightHandItem = null;
            rightHandSlot = EquipmentSlot.Head;
        }
        else
        {
            // Fall 2: eine andere Waffe ist in der rechten Hand -> zurück ins Holster
            if (rightHandItem != null && rightHandItem != item)
            {
                var oldHolster = anchors.GetAnchor(rightHandSlot);
                if (oldHolster && handAnchor)
                {
                    var oldState = GetState(rightHandItem);
                    await MoveItemAsync(rightHandItem.transform, handAnchor, oldHolster, oldState, false);
                }
                rightHandItem = null;
                rightHandSlot = EquipmentSlot.Head;
            }

            // S_A aus Holster in rechte Hand
            await MoveItemAsync(item.transform, holsterAnchor, handAnchor, state, true);
            rightHandItem = item;
            rightHandSlot = slot;
        }
    }

    /// <summary>
    /// S_B - Sekundärwaffe in linker Hand (separater Platz)
    /// </summary>
    private async Task UseSecondaryLeftAsync(EquipmentSlot slot)
    {
        var item = playerInventory.Get(slot);
        if (item == null)
            return;

        var holsterAnchor = anchors.GetAnchor(slot);
        var handAnchor = LeftHandAnchor;

        if (!holsterAnchor || !handAnchor)
            return;

        var state = GetState(item);

        // Wenn Primärwaffe in der Hand ist, diese zurück ins Holster
        if (primaryItem != null)
        {
            var primHolster = anchors.GetAnchor(primarySlot);
            if (primHolster && RightHandAnchor)
            {
                var primState = GetState(primaryItem);
                await MoveItemAsync(primaryItem.transform, RightHandAnchor, primHolster, primState, false);
            }
            primaryItem = null;
            primarySlot = EquipmentSlot.Head;
            // Beide Hände frei nach Primärwaffe
            rightHandItem = null;
            rightHandSlot = EquipmentSlot.Head;
            leftHandItem = null;
            leftHandSlot = EquipmentSlot.Head;
        }

        // Fall 1: diese S_B-Waffe ist gerade in der linken Hand -> zurück in Holster
        if (leftHandItem == item && leftHandSlot.Equals(slot))
        {
            await MoveItemAsync(item.transform, handAnchor, holsterAnchor, state, false);
            leftHandItem = null;
            leftHandSlot = EquipmentSlot.Head;
        }
        else
        {
            // Fall 2: eine andere Waffe ist in der linken Hand -> zurück ins Holster
            if (leftHandItem != null && leftHandItem != item)
            {
                var oldHolster = anchors.GetAnchor(leftHandSlot);
                if (oldHolster && handAnchor)
                {
                    var oldState = GetState(leftHandItem);
                    await MoveItemAsync(leftHandItem.transform, handAnchor, oldHolster, oldState, false);
                }
                leftHandItem = null;
                leftHandSlot = EquipmentSlot.Head;
            }

            // S_B aus Holster in linke Hand
            await MoveItemAsync(item.transform, holsterAnchor, handAnchor, state, true);
            leftHandItem = item;
            leftHandSlot = slot;
        }
    }

    /// <summary>
    /// Lazily creates one state per item; entries are only removed in OnDestroy.
    /// </summary>
    private ItemState GetState(Item item)
    {
        if (!itemStates.TryGetValue(item, out var state))
        {
            state = new ItemState();
            itemStates[item] = state;
        }
        return state;
    }

    /// <summary>
    /// Tweens t from fromAnchor (or its current pose if fromAnchor is null) to toAnchor, then
    /// parents it there. A cancelled tween returns without parenting and without updating inHand.
    /// </summary>
    private async Task MoveItemAsync(Transform t, Transform fromAnchor, Transform toAnchor, ItemState state, bool toHand)
    {
        if (t == null || toAnchor == null)
            return;

        // alten Tween abbrechen
        if (state.cts != null)
        {
            // Cancelling makes the older loop exit at its next check; disposing here is fine
            // because that loop holds only a token copy from before.
            state.cts.Cancel();
            state.cts.Dispose();
        }
        state.cts = new System.Threading.CancellationTokenSource();
        var token = state.cts.Token;

        Vector3 startPos = fromAnchor ? fromAnchor.position : t.position;
        Quaternion startRot = fromAnchor ? fromAnchor.rotation : t.rotation;

        Vector3 targetPos = toAnchor.position;
        Quaternion targetRot = toAnchor.rotation;

        // Clamp keeps the division below away from zero; with the default 0.15 s at 60 fps the
        // tween takes about nine frames.
        float duration = Mathf.Max(0.01f, drawDuration);
        float time = 0f;

        while (time < duration)
        {
            if (token.IsCancellationRequested)
                return;

            float t01 = time / duration;
            // The curve maps linear progress to weight; a null curve falls back to linear.
            float w = drawCurve != null ? drawCurve.Evaluate(t01) : t01;

            t.position = Vector3.Lerp(startPos, targetPos, w);
            t.rotation = Quaternion.Slerp(startRot, targetRot, w);

            time += Time.deltaTime;
            // Task.Yield resumes on Unity's synchronization context, so each step runs on the main
            // thread roughly once per frame.
            await Task.Yield();
        }

        if (token.IsCancellationRequested)
            return;

        // Zielposition: world-space-Anchor -> lokale Identität unter dem Anchor
        t.SetParent(toAnchor, false);
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;

        state.inHand = toHand;
    }

    /// <summary>
    /// Cancelling stops pending tweens from touching transforms after this controller is gone.
    /// </summary>
    void OnDestroy()
    {
        foreach (var kv in itemStates)
        {
            var s = kv.Value;
            if (s.cts != null)
            {
                s.cts.Cancel();
                s.cts.Dispose();
            }
        }
        itemStates.Clear();
    }
    public void SetAnchors(EquipmentAnchorSet set) => anchors = set;
}
