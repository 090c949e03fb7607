/*
 * Estimates how far an object extends by sweeping boxes outward from its transform along six world
 * axes and counting consecutive steps whose box overlaps one of the object's own colliders. Each
 * axis gives a step count; each opposite pair gives Size as its sum and Offset as its difference,
 * both multiplied by scaling. The runtime path starts when the component is enabled, yields
 * between steps and checks isDestroyed after each await, so a destroyed object stops early.
 * Sizing_Editor repeats the sweep synchronously, and the sizing flag is true while either path
 * runs.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using System.Threading.Tasks;
using System.Diagnostics;

public class snapshot_data : MonoBehaviour
{
    /// <summary>
    /// World length of one step; the defaults give 2 / 200 = 0.01 units.
    /// </summary>
    public float scaling => distance / steps;

    [Tooltip("Maximum scan distance in world units.")]
    public float distance = 2f;

    [Tooltip("Number of scanning steps for precision.")]
    public int steps = 200;

    [Space(16), Tooltip("Computed offset of the object relative to its local space.")]
    [SerializeField] public Vector3 Offset;

    [Tooltip("Computed bounding size of the object.")]
    [SerializeField] public Vector3 Size;

    [Tooltip("Indicates whether the sizing process is currently running.")]
    public bool sizing = false;

    [SerializeField] public Vector3 RotationOffset;

    /// <summary>
    /// Colliders that count as part of this object; when left empty, the first scan fills them from
    /// this object and its children, and overlaps with any other collider are ignored.
    /// </summary>
    [SerializeField] Collider[] colliders;
    /// <summary>
    /// Set in OnDestroy; the runtime scan checks it again after every await and transform read, so
    /// work stops once the object is gone.
    /// </summary>
    private bool isDestroyed = false;

    void OnDestroy()
    {
        isDestroyed = true;
    }

    async void OnEnable()
    {
        // Sizing reruns each time the component is enabled; the timing log is written only if the
        // object survives the whole scan.
        if (isDestroyed) return;

        UnityEngine.Debug.Log("Starting sizing process for " + gameObject.name + "...");

        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        await Sizing();

        if (isDestroyed) return;

        timer.Stop();
        UnityEngine.Debug.Log(
            $"Sizing process completed for {gameObject.name} in {timer.ElapsedMilliseconds} ms."
        );
    }

    [ContextMenu("TEST: Sizing")]
    async void Resize()
    {
        await Sizing();
    }

    public async Task Sizing()
    {
        if (isDestroyed) return;

        sizing = true;

        // Each probe box is one step thin along its axis and distance wide across it; the
        // corrector moves it half a step out, so box i covers roughly the slab from i to i+1 steps
        // from the transform, and the 2.001 divisor shrinks it slightly so neighbouring boxes
        // don't touch.
        int Front = await Cast(Vector3.forward * scaling, Vector3.forward * scaling / 2, new Vector3(distance, distance, scaling));
        if (isDestroyed) { sizing = false; return; }

        int Back = await Cast(Vector3.back * scaling, Vector3.back * scaling / 2, new Vector3(distance, distance, scaling));
        if (isDestroyed) { sizing = false; return; }

        int Top = await Cast(Vector3.up * scaling, Vector3.up * scaling / 2, new Vector3(distance, scaling, distance));
        if (isDestroyed) { sizing = false; return; }

        int Bottom = await Cast(Vector3.down * scaling, Vector3.down * scaling / 2, new Vector3(distance, scaling, distance));
        if (isDestroyed) { sizing = false; return; }

        int Right = await Cast(Vector3.right * scaling, Vector3.right * scaling / 2, new Vector3(scaling, distance, distance));
        if (isDestroyed) { sizing = false; return; }

        int Left = await Cast(Vector3.left * scaling, Vector3.left * scaling / 2, new Vector3(scaling, distance, distance));
        if (isDestroyed) { sizing = false; return; }

        // Example with scaling 0.01: Front 30 and Back 10 give Size.x 0.4 and Offset.x 0.2; x
        // comes from the forward/back counts, y from up/down and z from right/left.
        Offset = new Vector3((Front - Back) * scaling, (Top - Bottom) * scaling, (Right - Left) * scaling);
        Size = new Vector3((Front + Back) * scaling, (Top + Bottom) * scaling, (Right + Left) * scaling);
        sizing = false;
    }

    private async Task<int> Cast(Vector3 stepVector, Vector3 corrector, Vector3 size)
    {
        if (isDestroyed) return 0;

        int counter = 0;
        int previus = 0;

        // Repeats single passes, each continuing from the total so far, until a pass adds nothing;
        // passes returning 150, 40 and 0 give 190.
        while (true)
        {
            if (isDestroyed) break;

            counter += await Cast(stepVector, corrector, size, counter);
            if (isDestroyed) break;

            if (counter == previus) break;
            previus = counter;
        }

        return counter;
    }

    private async Task<int> Cast(Vector3 stepVector, Vector3 corrector, Vector3 size, int startStep)
    {
        if (isDestroyed) return 0;

        int counter = 0;
        int fail = 0;
        // Two probes may skip ahead before the walk: a hit at the midpoint credits half the steps,
        // and a further hit three quarters out adds a quarter more; a miss at the midpoint still
        // tries the quarter point. With 200 steps the walk starts 0, 50, 100 or 150 beyond
        // startStep.
        int midStep = steps / 2;
        int quarterStep = steps / 4;

        if (colliders == null || colliders.Length == 0)
            if (!isDestroyed) colliders = GetComponentsInChildren<Collider>();

        if (isDestroyed) return 0;

        // Mid-scan
        if (isDestroyed) return counter;
        Vector3 rootPos;
        try
        {
            // The transform is read inside a try because the object may be destroyed during an
            // await; a MissingReferenceException marks it destroyed and returns what was counted
            // so far.
            rootPos = transform.position;
        }
        catch (MissingReferenceException)
        {
            isDestroyed = true;
            return counter;
        }
        UnityEngine.Vector3 midPos = rootPos + stepVector * (midStep + startStep) + corrector;
        // Only overlaps with this object's own colliders count, so other geometry inside the box
        // is ignored.
        bool midHit = UnityEngine.Physics.OverlapBox(midPos, size / 2.001f).Any(hit =>
        {
            if (isDestroyed || colliders == null) return false;
            return System.Array.Exists(colliders, c => c == hit);
        });

        if (midHit)
        {
            counter += midStep;
            if (isDestroyed) return counter;
            try { rootPos = transform.position; }
            catch (MissingReferenceException) { isDestroyed = true; return counter; }
            UnityEngine.Vector3 skipPos = rootPos + stepVector * (midStep + quarterStep + startStep) + corrector;
            if (UnityEngine.Physics.OverlapBox(skipPos, size / 2.001f).Any(hit =>
            {
                if (isDestroyed || colliders == null) return false;
                return System.Array.Exists(colliders, c => c == hit);
            }))
                counter += quarterStep;
        }
        else
        {
            if (isDestroyed) return counter;
            try { rootPos = transform.position; }
            catch (MissingReferenceException) { isDestroyed = true; return counter; }
            UnityEngine.Vector3 skipPos = rootPos + stepVector * (quarterStep + startStep) + corrector;
            if (UnityEngine.Physics.OverlapBox(skipPos, size / 2.001f).Any(hit =>
            {
                if (isDestroyed || colliders == null) return false;
                return System.Array.Exists(colliders, c => c == hit);
            }))
                counter += quarterStep;
        }

        // Linear scan
        for (int i = counter + startStep; i < steps + startStep; i++)
        {
            // The walk resumes after any skipped steps and runs up to startStep + steps; each hit
            // adds one, and three misses in a row end it, so gaps of up to two steps are bridged
            // but not counted.
            if (isDestroyed) break;

            try { rootPos = transform.position; }
            catch (MissingReferenceException) { isDestroyed = true; break; }

            Vector3 castPos = rootPos + stepVector * i + corrector;
            Collider[] hits = UnityEngine.Physics.OverlapBox(castPos, size / 2.001f);

            if (System.Array.Exists(hits,
                hit =>
                {
                    if (isDestroyed || colliders == null) return false;
                    return System.Array.Exists(colliders, c => c == hit);
                }))
            {
                counter++;
                fail = 0;
            }
            else
            {
                if (++fail > 2) break;
            }

            // Yielding after every box spreads a pass over many frames, so the game keeps running
            // during the scan.
            await Task.Yield();

            if (isDestroyed) break;
        }

        return counter;
    }

    public void Sizing_Editor()
    {
        // Synchronous form: one linear pass per axis from step 0, with no midpoint skips, no
        // repeated passes and no destruction checks, so each axis counts at most steps.
        sizing = true;

        int[] results = new int[6];

        results[0] = Cast_Editor(Vector3.forward * scaling, Vector3.forward * scaling / 2, new Vector3(distance, distance, scaling));
        results[1] = Cast_Editor(Vector3.back * scaling, Vector3.back * scaling / 2, new Vector3(distance, distance, scaling));
        results[2] = Cast_Editor(Vector3.up * scaling, Vector3.up * scaling / 2, new Vector3(distance, scaling, distance));
        results[3] = Cast_Editor(Vector3.down * scaling, Vector3.down * scaling / 2, new Vector3(distance, scaling, distance));
        results[4] = Cast_Editor(Vector3.right * scaling, Vector3.right * scaling / 2, new Vector3(scaling, distance, distance));
        results[5] = Cast_Editor(Vector3.left * scaling, Vector3.left * scaling / 2, new Vector3(scaling, distance, distance));

        Offset = new Vector3((results[0] - results[1]) * scaling,
                             (results[2] - results[3]) * scaling,
                             (results[4] - results[5]) * scaling);
        Size = new Vector3((results[0] + results[1]) * scaling,
                           (results[2] + results[3]) * scaling,
                           (results[4] + results[5]) * scaling);
        sizing = false;

    }

    private int Cast_Editor(Vector3 stepVector, Vector3 corrector, Vector3 size)
    {
        int counter = 0, fail = 0;
        // Uses the same collider caching as the runtime scan, shared through the colliders field.
        if (colliders == null || colliders.Length == 0) colliders = GetComponentsInChildren<Collider>();
        for (int i = 0; i < steps; i++)
        {
            Vector3 castPos = transform.position + stepVector * i + corrector;
            Collider[] hits = UnityEngine.Physics.OverlapBox(castPos, size / 2.001f);
            if (System.Array.Exists(hits, hit => System.Array.Exists(colliders, c => c == hit)))
            {
                counter++;
                fail = 0;
            }
            else
            {
                if (++fail > 2) break;
            }


        }
        return counter;
    }
}
