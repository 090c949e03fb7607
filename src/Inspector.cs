using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;

public class Inspector : MonoBehaviour
{
    [Tooltip("Layer mask for the inspector.")]
    [SerializeField]
    private int mask;

    [Tooltip("Properties for configuring the inspector behavior.")]
    [SerializeField] public Inspector_Properties properties;

    [Space(16)]
    [Tooltip("Lighting object for the inspector.")]
    [SerializeField] private GameObject lighting;

    [Tooltip("Background object for the inspector.")]
    [SerializeField] private GameObject background;

    [Space(16)]
    [Tooltip("Main camera used for rendering the inspected object.")]
    [SerializeField] private Camera cam;

    [Tooltip("Camera for rendering icons of the inspected object.")]
    [SerializeField] private Camera cam_icon;

    [Tooltip("Orthographic camera for specialized views.")]
    [SerializeField] private Camera cam_ortho;

    [Space(16)]
    [Tooltip("Spawn location for the inspected object.")]
    [SerializeField] private GameObject Pos;

    [Space(16)]
    [Tooltip("Offset applied to the object's position to center it in the camera view.")]
    [SerializeField] private float offset;

    [Space(16)]
    [Tooltip("The original object being inspected.")]
    [SerializeField] private GameObject origin;

    [Tooltip("Snapshot of the object being inspected.")]
    [SerializeField] private GameObject snapshot;

    [Tooltip("Texture2D output of the inspected object.")]
    public Texture2D image;
    
    [Tooltip("Texture2D output of the icon view.")]
    public Texture2D icon;

    [Tooltip("Temporary render texture for capturing the inspection view.")]
    [SerializeField] private RenderTexture temp_render;

    [Tooltip("Render texture for final output.")]
    [SerializeField] private RenderTexture render;
    [SerializeField] private Vector2Int RenderTextureSize;

    [Space(20)]
    [Tooltip("Indicates whether the inspector is currently busy.")]
    public bool busy = false;

    [Tooltip("Event triggered during the inspection process.")]
    public UnityEvent<int, float, string, bool> Inspecting;

    [Tooltip("Event triggered when the inspection is aborted.")]
    public UnityEvent Inspecting_Abort;

    [Tooltip("Singleton instance of the Inspector class.")]
    public static Inspector Instance; // Singleton instance

    [Header("Iso View Settings")]
    [Tooltip("Yaw (Y-Rotation) for isometric capture in degrees.")]
    [SerializeField] private float isoRotY = 45f;
    [Tooltip("Pitch (X-Rotation) for isometric capture in degrees.")]
    [SerializeField] private float isoRotX = 30f;
    [Tooltip("Roll (Z-Rotation) für Iso-Ansicht, korrigiert das 'Kippen' der Objekte")]
    [SerializeField] private float isoRotZ = 0f;

    // Initialize the singleton instance
    private void OnValidate()
    {
        // Also set in the editor so Instance is filled before play starts.
        Instance = this;
    }
    void Awake()
    {
        Instance = this; // Set the singleton instance
        // Clear starts from a known state: cameras and lighting off, background on, no snapshot.
        Clear();
    }
    /// <summary>
    /// Visits the whole subtree depth first; a null root does nothing.
    /// </summary>
    internal static void SetLayerRecursive(GameObject obj, int layer)
    {
        if (obj == null) return;

        obj.layer = layer;

        foreach (Transform child in obj.transform)
        {
            SetLayerRecursive(child.gameObject, layer);
        }
    }
    #region Inspector.Inspect
    /// <summary>
    /// Inspect the GameObject from the specified Camera |
    /// Inspect the GameObject on a seperate RenderTexture.
    /// </summary>
    /// <param name="obj">The GameObject being inspected.</param>
    /// <param name="cam">The inspection camera.</param>
    public RenderTexture Inspect(GameObject obj, Camera cam, bool windowed)
    {
        // Inspector_Handle moves, turns and zooms the item only while busy is true.
        busy = true;

        gameObject.SetActive(true);
        cam.gameObject.SetActive(true);

        Instant(obj);
        Initial(cam, properties.HasFlag(Inspector_Properties.light), properties.HasFlag(Inspector_Properties.background));

        snapshot.SetActive(true);

        Corrector(cam);

        Inspecting.Invoke(0, 0, "", windowed);

        if (windowed)
        {
            // The temporary texture is kept in temp_render so Clear can detach and release it.
            temp_render = RenderTexture.GetTemporary(Screen.width, Screen.height, 32);
            cam.targetTexture = temp_render;
            return temp_render;
        }
        else
        {
            // A high depth makes this camera draw after cameras with lower depth.
            cam.depth = 100;
            return null;
        }
    }

    /// <summary>
    /// Inspect the GameObject from the specified Camera |
    /// Inspect the GameObject on a seperate RenderTexture.
    /// </summary>
    /// <param name="item">The GameObject being inspected.</param>
    public void Inspect(GameObject item) => Inspect(item, cam, false);

    /// <summary>
    /// Inspect the GameObject from the specified Camera |
    /// Inspect the GameObject on a seperate RenderTexture.
    /// </summary>
    /// <param name="item">The GameObject being inspected.</param>
    public void Inspect_Windowed(GameObject item) => Inspect(item, cam, true);

    /// <summary>
    /// Instantiates a snapshot of the given GameObject at the designated position in the Inspector.
    /// Ensures all child objects are assigned to the correct layer for proper rendering.
    /// </summary>
    /// <param name="obj">The GameObject to instantiate.</param>
    /// <returns>The instantiated snapshot of the GameObject.</returns>
    public GameObject Instant(GameObject obj)
    {
        origin = obj;
        // The copy is parented under Pos, so Corrector's localPosition values are relative to Pos.
        snapshot = Instantiate(obj, Pos.transform);
        snapshot.transform.position = Pos.transform.position;

        // Only the root is set here; the loop below covers every child.
        snapshot.layer = mask;

        if (snapshot.TryGetComponent<snapshot_data>(out var sd))
        {
            sd.enabled = true;
        }

        foreach (Transform g in snapshot.transform)
        {
            Inspector.SetLayerRecursive(g.gameObject, mask);
        }

        return snapshot;
    }

    /// <summary>
    /// Initializes rendering by setting the state of lighting, background, and camera.
    /// </summary>
    /// <param name="cam">The inspection camera.</param>
    /// <param name="light">Whether to enable lighting.</param>
    /// <param name="background">Whether to enable the background.</param>
    public void Initial(Camera cam, bool light, bool background)
    {
        if (lighting != null)
        {
            lighting.SetActive(light);
        }

        if (this.background != null)
        {
            this.background.SetActive(background);
        }

        if (cam != null)
        {
            cam.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Places the snapshot along Pos's local X so its size fits the camera's vertical and
    /// horizontal field of view.
    /// </summary>
    private void Corrector(Camera cam)
    {
        if (snapshot == null || origin == null) return;
        
        if (origin.TryGetComponent<snapshot_data>(out var origindata))
        {
            Vector3 o = origindata.Offset;

            // Falls back to the origin's sizing data unless a rotation offset makes the snapshot's
            // own data take over.
            var sd = origindata;

            {
                if (origindata.RotationOffset != Vector3.zero)
                {
                    snapshot.transform.Rotate(origindata.RotationOffset, Space.World);
                    if (snapshot.TryGetComponent<snapshot_data>(out var snapdata))
                    {
                        sd = snapdata;
                        // Sizing is not awaited, so Size below may still hold values from before
                        // the rotation.
                        sd.Sizing();
                    }
                }
            }

            float fov_rad = cam.fieldOfView * Mathf.Deg2Rad;
            float aspect_ratio = cam.aspect;

            // Horizontal FOV from vertical: 60° vertical at aspect 16/9 gives 2·atan(tan
            // 30°·1.778) ≈ 91.5°.
            float fov_rad_horizontal = 2 * Mathf.Atan(Mathf.Tan(fov_rad / 2) * aspect_ratio);

            // Width is scaled by offset but height is not, unlike CorrectorIso.
            float distance_horizontal = (sd.Size.x * offset * 0.5f) / Mathf.Tan(fov_rad_horizontal / 2);
            float distance_vertical = (sd.Size.y * 0.5f) / Mathf.Tan(fov_rad / 2);

            // The larger distance keeps both dimensions in view; e.g. size y 2 at 60° FOV needs
            // 1/tan30° ≈ 1.73.
            float final_distance = Mathf.Max(distance_horizontal, distance_vertical);

            Vector3 final_distance_vector = Vector3.zero;
            // Pushed back by half the depth so the near face, not the centre, sits at the fitted
            // distance, then shifted by a fixed 2.
            final_distance_vector.x = final_distance - 2 + (sd.Size.z / 2);
            final_distance_vector.y = (o.y * 0.5f);
            final_distance_vector.z = (o.x * 0.5f);

            snapshot.transform.localPosition = new Vector3(final_distance_vector.x, -final_distance_vector.y, -final_distance_vector.z);
        }
    }

    // Korrigiert die Position des Objekts für isometrisch gedrehte (Iso-)Ansichten,
    // sodass das gedrehte Objekt vollständig im Viewport liegt.
    private void CorrectorIso(Camera cam)
    {
        if (snapshot == null || origin == null || cam == null) return;

        if (!origin.TryGetComponent<snapshot_data>(out var originData)) return;

        float fov_rad = cam.fieldOfView * Mathf.Deg2Rad;
        float aspect_ratio = cam.aspect;

        float fov_rad_horizontal = 2 * Mathf.Atan(Mathf.Tan(fov_rad / 2) * aspect_ratio);

        float distance_horizontal = (originData.Size.x * offset * 0.5f) / Mathf.Tan(fov_rad_horizontal / 2);
        float distance_vertical = (originData.Size.y * offset * 0.5f) / Mathf.Tan(fov_rad / 2);

        float final_distance = Mathf.Max(distance_horizontal, distance_vertical);

        // Zusätzlicher Abstand durch Gier- und Nickwinkel der Iso-Ansicht
        float yaw_rad = isoRotY * Mathf.Deg2Rad;
        float pitch_rad = isoRotX * Mathf.Deg2Rad;
        // At yaw 45° and depth 2 this adds sin45°·1 ≈ 0.71 units.
        float depth_extra = Mathf.Abs(Mathf.Sin(yaw_rad)) * (originData.Size.z * 0.5f);
        // The 0.0001 floor avoids division by zero at a 90° pitch; at 30° the factor is 1/cos30° ≈
        // 1.155.
        float pitch_factor = 1f / Mathf.Max(0.0001f, Mathf.Cos(Mathf.Abs(pitch_rad)));

        final_distance *= pitch_factor;
        final_distance += depth_extra;

        Vector3 final_distance_vector = Vector3.zero;
        final_distance_vector.x = final_distance - 2 + (originData.Size.z / 2);
        final_distance_vector.y = originData.Offset.y / 2;
        final_distance_vector.z = originData.Offset.x / 2;

        snapshot.transform.localPosition = new Vector3(final_distance_vector.x, -final_distance_vector.y, -final_distance_vector.z);
    }
    #endregion

    #region Inspect.Modifier
    public void Move(Vector2 vector, float moveSpeed, float borderDistance)
    {
        if (snapshot == null) return;

        // Screen Y is inverted so upward input moves the object up.
        vector = new Vector2(vector.x, vector.y * -1);
        float delta_t = Time.deltaTime;

        // Berechnung der Bewegung basierend auf der Eingabe
        Vector3 movement = new Vector3(0f, vector.y, vector.x) * moveSpeed * delta_t;

        // Berechnung der neuen Position
        Vector3 newPosition = snapshot.transform.position + movement;

        // Position des Spawnpunkts als Referenz
        Vector3 spawnPosition = Pos.transform.position;

        // Begrenzung der Bewegung innerhalb eines Bereichs um den Spawnpunkt
        Vector3 borderedPosition = new Vector3(
            Mathf.Clamp(newPosition.x, spawnPosition.x - borderDistance, spawnPosition.x + borderDistance),
            newPosition.y,
            Mathf.Clamp(newPosition.z, spawnPosition.z - borderDistance, spawnPosition.z + borderDistance)
        );

        // Anwenden der neuen Position
        snapshot.transform.position = borderedPosition;
    }

    public void Zoom(float value, float zoomSpeed, float borderDistance)
    {
        if (snapshot == null) return;

        float delta_t = Time.deltaTime;

        // Zoom moves only along world X, the axis Corrector uses for distance.
        Vector3 movement = new Vector3(value, 0f, 0f) * zoomSpeed * delta_t;

        Vector3 newPosition = snapshot.transform.position + movement;

        Vector3 spawnPosition = Pos.transform.position;

        Vector3 borderedPosition = new Vector3(
            Mathf.Clamp(newPosition.x, spawnPosition.x - borderDistance, spawnPosition.x + borderDistance),
            newPosition.y,
            newPosition.z
        );

        snapshot.transform.position = borderedPosition;
    }

    public void Rotate(Vector2 delta, float rotationSpeed)
    {
        if (snapshot == null) return;

        // Vertical input turns about world forward and horizontal input about world up, both in
        // world space.
        float deltaX = delta.y * rotationSpeed * Time.deltaTime;
        float deltaY = delta.x * rotationSpeed * Time.deltaTime;

        snapshot.transform.Rotate(Vector3.forward, deltaX, Space.World);
        snapshot.transform.Rotate(Vector3.up, deltaY, Space.World);
    }
    #endregion

    [ContextMenu("Test Correction")]
    void Test_Correction()
    {
        Corrector(cam_icon);
    }
    public async Task<Texture2D> CaptureIcon(GameObject obj, bool background = false, bool transparency = true)
    {
        if (cam_icon == null)
        {
            Debug.LogError("Icon-Kamera ist nicht gesetzt.");
            return null;
        }


        // Any previous inspection is torn down first, including its snapshot and temporary
        // texture.
        Clear();
        busy = true;

        gameObject.SetActive(true);

        Instant(obj);
        Initial(cam_icon, true, background);

        if(transparency)
        {
            // Transparency is applied through HDRP camera data here; a camera without that
            // component keeps its clear settings.
            var hdCam = cam_icon.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            if (hdCam != null)
            {
                hdCam.clearColorMode = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Color;
                hdCam.backgroundColorHDR = new Color(0, 0, 0, 0);
            }
        }

        snapshot.SetActive(true);

        Corrector(cam_icon);

        // render-target warten bis der Texturinhalt garantiert vorliegt
        await Task.Yield();

        // Wir rendern in eine temporäre RenderTexture, falls cam_icon.targetTexture null ist
        bool createdNewRT = false;

        if (cam_icon.targetTexture == null)
        {
            // Size comes from RenderTextureSize; a zero component there would give an invalid
            // texture.
            cam_icon.targetTexture = RenderTexture.GetTemporary(RenderTextureSize.x, RenderTextureSize.y, 32);
            createdNewRT = true;
        }

        // Manueller Render-Aufruf
        cam_icon.Render();
        // Kurze Verzögerung, um GPU-Verarbeitung sicherzustellen (ggf. einen Frame zu prüfen)
        await Task.Delay(10);

        // Textur erzeugen und Pixel lesen (wird synchron ausgeführt)
        var prevRT = RenderTexture.active;
        // ReadPixels reads from the active render texture, so it must point at the camera target;
        // the previous one is restored after.
        RenderTexture.active = cam_icon.targetTexture;

        var resultTex = new Texture2D(cam_icon.targetTexture.width, cam_icon.targetTexture.height, TextureFormat.ARGB32, false, false);
        // ReadPixels kopiert vom RenderTexture in die Texture2D
        resultTex.ReadPixels(new Rect(0, 0, resultTex.width, resultTex.height), 0, 0);
        resultTex.Apply();

        // Aufräumen
        RenderTexture.active = prevRT;

        if (createdNewRT)
        {
            // Only a texture created here is released; an assigned target texture stays in place.
            RenderTexture.ReleaseTemporary(cam_icon.targetTexture);
            cam_icon.targetTexture = null;
        }

        busy = false;

        // Kort warten, um sicherzustellen, dass alle Updates im nächsten Frame verarbeitet wurden
        await Task.Yield();

        Clear();
        this.icon = resultTex; // Speichert das Icon im Inspector für später (after Clear, which empties it)

        if (transparency)
        {
            var hdCam = cam_icon.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            if (hdCam != null)
            {
                // Sky is set back after capture, whatever the clear mode was before.
                hdCam.clearColorMode = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Sky;
            }
        }

        return resultTex;
    }

    [ContextMenu("Clear")]
    public void Clear()
    {
        busy = false;
        // Abort listeners run on every Clear, including the one in Awake and the ones inside the
        // capture methods.
        Inspecting_Abort.Invoke();

        if (temp_render != null)
        {
            if (cam != null) cam.targetTexture = null;
            RenderTexture.ReleaseTemporary(temp_render);
            temp_render = null;
        }

        image = null;
        icon = null; // Clear the captured icon

        if (snapshot != null)
        {
            // Destroy takes effect at the end of the frame, not immediately.
            Destroy(snapshot);
            snapshot = null;
        }

        if (cam != null)
        {
            cam.gameObject.SetActive(false);
        }

        if (cam_icon != null)
        {
            cam_icon.gameObject.SetActive(false); // Also deactivate the icon camera
        }

        if (cam_ortho != null)
        {
            cam_ortho.gameObject.SetActive(false); // And the ortho camera if used
        }

        if (lighting != null)
        {
            lighting.SetActive(false);
        }
        if (background != null)
        {
            // The background is left active after Clear, not hidden.
            background.SetActive(true);
        }
    }

    /// <summary>
    /// Asynchronously captures an isometric icon of a GameObject so cropping can crop it directly.
    /// </summary>
    public async Task<Texture2D> CaptureIso(GameObject obj, bool back = false, bool transparency = true)
    {
        if (cam_icon == null)
        {
            Debug.LogError("Iso-Icon-Kamera ist nicht gesetzt (cam_icon).");
            return null;
        }

        Clear();
        busy = true;

        gameObject.SetActive(true);
        cam_icon.gameObject.SetActive(true);

        Instant(obj);
        // Initialize background based on parameter, enable lighting
        Initial(cam_icon, true, back);

        if (transparency)
        {
            // The Camera's own clear flags, and the HDRP camera data as in CaptureIcon.
            cam_icon.clearFlags = CameraClearFlags.SolidColor;
            cam_icon.backgroundColor = new Color(0, 0, 0, 0);
            var hdCam = cam_icon.GetComponent<HDAdditionalCameraData>();
            if (hdCam != null)
            {
                hdCam.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
                hdCam.backgroundColorHDR = new Color(0, 0, 0, 0);
            }
        }
        snapshot.SetActive(true);


        // Iso rotation
        snapshot.transform.Rotate(Vector3.right, isoRotX, Space.World);
        snapshot.transform.Rotate(Vector3.up, isoRotY, Space.World);
        snapshot.transform.Rotate(Vector3.forward, isoRotZ, Space.World);

        // Placed after rotation so the extra distance accounts for the rotated pose.
        CorrectorIso(cam_icon);

        await Task.Yield();

        // Render-RT erzeugen falls nötig
        bool createdNewRT = false;

        if (cam_icon.targetTexture == null)
        {
            cam_icon.targetTexture = RenderTexture.GetTemporary(RenderTextureSize.x, RenderTextureSize.y, 32);
            createdNewRT = true;
        }

        await Task.Yield();

        // Explicitly render to ensure the Inspector's camera draws to its target texture
        cam_icon.Render();
        // Wait 10 ms for GPU
        await Task.Delay(10);

        // Pixel readout
        var prevRT = RenderTexture.active;
        RenderTexture.active = cam_icon.targetTexture;

        var resultTex = new Texture2D(cam_icon.targetTexture.width, cam_icon.targetTexture.height, TextureFormat.ARGB32, false, false);
        resultTex.ReadPixels(new Rect(0, 0, resultTex.width, resultTex.height), 0, 0);
        resultTex.Apply();

        // Cleanup
        RenderTexture.active = prevRT;
        if (createdNewRT)
        {
            RenderTexture.ReleaseTemporary(cam_icon.targetTexture);
            cam_icon.targetTexture = null;
        }

        busy = false;

        await Task.Yield();

        Clear();
        this.icon = resultTex;

        return resultTex;
    }

    public GameObject GetItem() => origin;
}
