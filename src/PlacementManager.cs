/*
 * Runs ghost-preview placement of objects and stores and restores what was placed. StartPlacing
 * (for a prefab or an inventory Item) calls Init, which clones the source and turns the clone into
 * a ghost with ghost material, trigger colliders carrying PlacementTriggerReporter and a frozen
 * kinematic Rigidbody. Each frame Update snaps the ghost onto the ground below placementOrigin,
 * and ValidatePlacement sets isValidPlacement and switches the material between valid and invalid.
 * Confirm turns a valid ghost into a real object, either through Item.Place or by instantiating
 * the prefab, records it in placedObjects and calls Reset. SavePlacement and LoadPlacement
 * serialise that list; loading rebuilds objects through prefabLookup, which Start fills from an
 * Addressables label.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;


public class PlacementManager : MonoBehaviour
{
    /// <summary>
    /// The first Awake claims this slot; any later PlacementManager destroys its whole GameObject.
    /// </summary>
    public static PlacementManager Instance;

    [Header("Ghost Preview")]
    [SerializeField] private Material validMaterial;
    [SerializeField] private Material invalidMaterial;
    [SerializeField] private LayerMask placementObstructionLayer;
    public Transform placementOrigin; // z. B. Kamera oder Player-Transform

    [Header("Placement Settings")]
    [SerializeField] private float heightOffset = 0f;


    [Header("Prefab Source")]
    [SerializeField] private AssetLabelReference prefabLabel;
    /// <summary>
    /// Yaw in degrees; every pose applied to the ghost is Euler(0, currentRotation, 0), so the
    /// ghost never has pitch or roll.
    /// </summary>
    private float currentRotation = 0f;
    private bool isValidPlacement = false;
    public bool IsValidPlacement => isValidPlacement;

    [SerializeField] private GameObject previewInstance;
    [SerializeField] private GameObject currentPrefab;
    //for selecting from Inventory
    private Item currentItem;
    /// <summary>
    /// Kept in placement order: RemoveLastPlaced undoes the newest entry, and SavePlacement writes
    /// entries in this order.
    /// </summary>
    private List<PlacedObjectData> placedObjects = new();
    [Header("SaveFile Manager")]
    [SerializeField] private FileManager placementSaveFile;
    /// <summary>
    /// Keyed by the asset name of each labelled prefab; LoadPlacement can rebuild only entries
    /// whose saved ID is a key here.
    /// </summary>
    public Dictionary<string, GameObject> prefabLookup = new();

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private async void Start()
    {
        // Because Start is async void, the lookup fills only after Addressables finishes; a
        // LoadPlacement call before then warns about each ID and skips it.
        await BuildPrefabLookup();
    }


    private void Update()
    {
        if (previewInstance != null && placementOrigin != null)
        {
            UpdatePreviewFromOrigin();
        }
    }

    /// <summary>
    /// Startet die Platzierung eines Prefabs als Vorschau mit gültig/ungültig-Material.
    /// </summary>
    public void StartPlacing(GameObject prefab)
    {
        // Reset nulls currentPrefab and resets the rotation, so both must be assigned after this
        // call.
        Reset(); // altes Preview zerstören
        currentPrefab = prefab;
        currentItem = null;
        Init(prefab);
        currentRotation = 0f; // reset Rotation

    }
    private void Init(GameObject go)
    {
        // Every preview is a new copy, even for an inventory item, so the real item stays
        // untouched until Confirm; the copy of a stored (hidden) item is shown.
        previewInstance = Instantiate(go);
        previewInstance.SetActive(true);
        // Unity's Destroy is deferred to the end of the frame, so the stripped components are gone
        // from the next frame onward.
        StripSnapshotData(previewInstance);
        // The Ignore Raycast layer is outside the default raycast mask, so the ground rays in
        // UpdatePreviewFromOrigin and ValidatePlacement pass through the ghost's root.
        previewInstance.layer = LayerMask.NameToLayer("Ignore Raycast");

        ApplyGhostMaterial(previewInstance, validMaterial);      // Ghost-Vorschau
        DisableAllColliders(previewInstance);                    // alle Collider deaktivieren
        // Re-enables every collider that DisableAllColliders just switched off, this time as
        // triggers.
        PreparePreviewColliders(previewInstance);                // Events aktivieren
        // Unity only raises trigger events when a Rigidbody is involved; with no gravity and all
        // axes frozen, the ghost is never moved by physics.
        EnsureTriggerRigidbody(previewInstance);                 // Kinematic-Rigidbody erzwingen
    }

    public void StartPlacing(Item item)
    {
        if (item == null) return;
        Reset();
        currentPrefab = null;
        currentItem = item;
        Init(item.gameObject);
        // Starts the ghost at the item's current yaw; the next line drops any pitch or roll that
        // Instantiate copied.
        currentRotation = item.transform.eulerAngles.y;
        previewInstance.transform.rotation = Quaternion.Euler(0, currentRotation, 0);
    }
    /// <summary>
    /// Setzt die Vorschau-Position (Welt-Position).
    /// </summary>
    public void SetPreviewPosition(Vector3 newPosition)
    {
        if (previewInstance == null) return;
        // While placementOrigin is set, Update overwrites this position next frame whenever its
        // ground ray hits, so the position set here only persists otherwise.
        previewInstance.transform.position = newPosition;
        previewInstance.transform.rotation = Quaternion.Euler(0, currentRotation, 0);
        ValidatePlacement();
    }

    public void UpdatePreviewFromOrigin()
    {

        if (placementOrigin == null || previewInstance == null)
            return;


        Vector3 origin = placementOrigin.position;


        // Raycast nach unten, um den Boden zu finden

        if (Physics.Raycast(origin + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 10f))
        {
            Vector3 hitPoint = hit.point;

            // Ursprung x/z beibehalten, y vom Boden + Versatz
            Vector3 previewPosition = new Vector3(origin.x, hitPoint.y + heightOffset, origin.z);

            previewInstance.transform.position = previewPosition;
            previewInstance.transform.rotation = Quaternion.Euler(0, currentRotation, 0);
        }
        ValidatePlacement();

    }

    /// <summary>
    /// Dreht die Vorschau um die Y-Achse.
    /// </summary>
    public void RotatePreview(float angleY)
    {
        // Accumulates without wrapping, which Euler handles; for example, four calls of 90 give
        // 360, the same facing as 0.
        currentRotation += angleY;
        if (previewInstance != null)
        {
            previewInstance.transform.rotation = Quaternion.Euler(0, currentRotation, 0);
            ValidatePlacement();
        }
    }


    /// <summary>
    /// Legt das Vorschauobjekt an die echte Position.
    /// </summary>
    public void Confirm()
    {
        // With no placement in progress, Confirm does nothing and plays no sound.
        if (previewInstance == null && currentPrefab == null && currentItem == null)
        {
            return;
        }

        // An invalid spot only plays the error sound; the ghost stays active so it can still be
        // moved.
        if (!isValidPlacement)
        {
            AudioManager.Instance.Play(UISoundType.Error);
        }
        else
        {
            Vector3 pos = previewInstance.transform.position;
            Quaternion rot = previewInstance.transform.rotation;

            if (currentItem != null)
            {
                // The recorded pose is read back from the item after Place, not taken from the
                // ghost.
                currentItem.Place(pos, rot);
                var data = new PlacedObjectData
                {
                    prefabID = currentItem.name,
                    position = currentItem.transform.position,
                    rotation = currentItem.transform.rotation,
                    instance = currentItem.gameObject
                };
                placedObjects.Add(data);
            }

            else if (currentPrefab != null)
            {
                var placed = Instantiate(currentPrefab, pos, rot);
                var data = new PlacedObjectData
                {
                    prefabID = currentPrefab.name,
                    position = placed.transform.position,
                    rotation = placed.transform.rotation,
                    instance = placed
                };
                placedObjects.Add(data);
            }
            else
            {
                // Reached when a ghost exists but neither source is set; the ghost is discarded
                // without recording anything.
                AudioManager.Instance.Play(UISoundType.Error);
                Debug.LogWarning("Confirm() aufgerufen, aber weder currentItem noch currentPrefab gesetzt.");
                this.Reset();
                return;
            }

            AudioManager.Instance.Play(UISoundType.Placed);

            // Reset ends the session after a successful placement, so placing again requires
            // another StartPlacing call.
            Reset();
        }
    }



    /// <summary>
    /// Bricht die Platzierung ab und entfernt Vorschau.
    /// </summary>
    public void Cancel()
    {
        // Plays the cancel sound only when there was something to cancel.
        if (previewInstance == null && currentPrefab == null && currentItem == null)
        {
            return;
        }
        AudioManager.Instance.Play(UISoundType.Cancel);
        Reset();
    }

    private void Reset()
    {
        // Destroy is deferred, but the reference is nulled at once, so later checks already see no
        // ghost.
        if (previewInstance != null)
            Destroy(previewInstance);

        previewInstance = null;
        currentPrefab = null;
        currentItem = null;

        currentRotation = 0f;
        isValidPlacement = false; // reset Flag
    }

    /// <summary>
    /// Validiert, ob aktuell ein gültiger Platz ist (Bodenkontakt, keine Überschneidung).
    /// </summary>
    private void ValidatePlacement()
    {
        if (previewInstance == null)
        {
            isValidPlacement = false;
            return;
        }
        Vector3 origin = previewInstance.transform.position + Vector3.up * 0.1f;

        // The ray checks only 0.2 units, from 0.1 above the pivot to 0.1 below it; for example, a
        // heightOffset above 0.1 lifts the pivot beyond reach and the spot reads as ungrounded.
        bool isGrounded = Physics.Raycast(origin, Vector3.down, 0.2f); // direkt unter dem Objekt
        bool isObstructed = false;

        // A single blocked reporter anywhere in the ghost's hierarchy is enough to make the spot
        // invalid.
        foreach (var reporter in previewInstance.GetComponentsInChildren<PlacementTriggerReporter>())
        {
            if (reporter.IsBlocked)
            {
                isObstructed = true;
                break;
            }
        }

        isValidPlacement = isGrounded && !isObstructed;
        // Re-applied on every validation, so the ghost's colour always matches the latest result.
        ApplyGhostMaterial(previewInstance, isValidPlacement ? validMaterial : invalidMaterial);
    }


    /// <summary>
    /// Axis 0, 1 or 2 picks that component; any other value returns the largest, so scale (1, 3, 2)
    /// with the default gives 3.
    /// </summary>
    private float MaxAxisScale(Vector3 scale, int axis = -1)
    {
        return axis switch
        {
            0 => scale.x,
            1 => scale.y,
            2 => scale.z,
            _ => Mathf.Max(scale.x, scale.y, scale.z)
        };
    }

    private void EnsureTriggerRigidbody(GameObject obj)
    {
        if (!obj.TryGetComponent<Rigidbody>(out var rb))
            rb = obj.AddComponent<Rigidbody>();

        rb.isKinematic = true;
        rb.useGravity = false;
        rb.constraints = RigidbodyConstraints.FreezeAll;
    }

    private Vector3 GetDirectionVector(Transform t, int direction)
    {
        // Maps 0, 1 and 2 to the local right, up and forward axes; any other value returns up.
        return direction switch
        {
            0 => t.right,   // X
            1 => t.up,      // Y
            2 => t.forward, // Z
            _ => t.up       // Default fallback
        };
    }


    // Hilfsfunktionen zur Vorschau-Vorbereitung

    /// <summary>
    /// Ersetzt das Material aller MeshRenderer auf diesem Prefab.
    /// </summary>
    private void ApplyGhostMaterial(GameObject obj, Material ghostMat)
    {
        foreach (var renderer in obj.GetComponentsInChildren<MeshRenderer>())
        {
            // The getter returns an array copy, so the edited array must be assigned back; every
            // slot takes the ghost material, and only MeshRenderers are changed.
            Material[] mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                mats[i] = ghostMat;

            renderer.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Deaktiviert alle Collider, z. B. für reine Vorschau.
    /// </summary>
    private void DisableAllColliders(GameObject obj)
    {
        foreach (var col in obj.GetComponentsInChildren<Collider>())
            col.enabled = false;
    }

    /// <summary>
    /// Macht Collider werfähig (für Trigger-Erkennung) und fügt Event-Beobachter hinzu.
    /// </summary>
    private void PreparePreviewColliders(GameObject obj)
    {
        foreach (var col in obj.GetComponentsInChildren<Collider>())
        {
            if (col is MeshCollider mc)
            {
                //  Trigger = true ist bei MeshCollider nicht mehr zulässig
                //  Stattdessen: Convex aktivieren (falls nicht bereits)
                mc.convex = true;
            }
            col.isTrigger = true;             // Vorschau darf durchlaufen
            col.enabled = true;
            // Sets the layer on each collider's own GameObject, so child colliders are also
            // skipped by the ground rays.
            col.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");

            // Adds one reporter per GameObject; several colliders on the same object share it.
            if (!col.GetComponent<PlacementTriggerReporter>())
                col.gameObject.AddComponent<PlacementTriggerReporter>();
        }
    }

    public void RemoveLastPlaced()
    {
        if (placedObjects.Count == 0)
            return;

        var last = placedObjects[^1];
        if (last.instance != null)
            Destroy(last.instance);

        placedObjects.RemoveAt(placedObjects.Count - 1);
    }


    /// <summary>
    /// Destroys every recorded instance, including placed Items, and empties the list.
    /// </summary>
    public void ClearAllPlacements()
    {
        foreach (var obj in placedObjects)
        {
            if (obj.instance != null)
                Destroy(obj.instance);
        }

        placedObjects.Clear();
    }

    public async void SavePlacement(FileManager file)
    {
        // Writes a count followed by, for each entry, its ID, position x, y, z and rotation x, y,
        // z, w; LoadPlacement reads fields in exactly this order.
        await file.SaveAsync(writer =>
        {
            // The count is written as a 16-bit value, matching the ReadUInt16 in LoadPlacement.
            writer.Write((ushort)placedObjects.Count);
            foreach (var obj in placedObjects)
            {
                writer.Write(obj.prefabID);
                writer.Write(obj.position.x);
                writer.Write(obj.position.y);
                writer.Write(obj.position.z);
                writer.Write(obj.rotation.x);
                writer.Write(obj.rotation.y);
                writer.Write(obj.rotation.z);
                writer.Write(obj.rotation.w);
            }
        });
    }

    public async void LoadPlacement(FileManager file)
    {

        // Current placements are destroyed before the file is read, so they are gone even if the
        // load finds nothing.
        ClearAllPlacements();
        // Entries are collected first and instantiated only after the await returns.
        var loaded = new List<(string id, Vector3 position, Quaternion rotation)>();
        await file.LoadAsync(reader =>
        {
            ushort count = reader.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                string id = reader.ReadString();
                float px = reader.ReadSingle();
                float py = reader.ReadSingle();
                float pz = reader.ReadSingle();
                float rx = reader.ReadSingle();
                float ry = reader.ReadSingle();
                float rz = reader.ReadSingle();
                float rw = reader.ReadSingle();
                // The Quaternion is built in the same x, y, z, w order as SavePlacement writes it.
                loaded.Add((id, new Vector3(px, py, pz), new Quaternion(rx, ry, rz, rw)));
            }
        });

        // The load callback runs on a thread-pool thread, so the objects are created here, back
        // on the main thread.
        foreach (var (id, position, rotation) in loaded)
        {
            // Unknown IDs are skipped here; the callback read their fields, so the rest of the
            // file still lined up.
            if (prefabLookup.TryGetValue(id, out var prefab))
            {
                GameObject instance = Instantiate(prefab, position, rotation);
                var data = new PlacedObjectData
                {
                    prefabID = id,
                    position = instance.transform.position,
                    rotation = instance.transform.rotation,
                    instance = instance
                };
                placedObjects.Add(data);
            }
            else
            {
                Debug.LogWarning($"Prefab mit ID '{id}' nicht gefunden.");
            }
        }

    }

    public async Task<List<GameObject>> LoadPrefabsFromLabel()
    {
        List<GameObject> prefabList = new();
        // Loads every GameObject asset carrying prefabLabel; no per-asset callback is passed.
        var handle = Addressables.LoadAssetsAsync<GameObject>(prefabLabel, null);
        await handle.Task;

        if (handle.Status == AsyncOperationStatus.Succeeded)
        {
            prefabList.AddRange(handle.Result);
        }
        else
        {
            // On failure the method logs and returns an empty list instead of throwing.
            Debug.LogError("Prefabs mit Label '" + prefabLabel.labelString + "' konnten nicht geladen werden.");
        }
        return prefabList;
    }


    public async Task BuildPrefabLookup()
    {
        // The lookup stays empty for as long as the Addressables load is pending.
        prefabLookup.Clear();

        var prefabs = await LoadPrefabsFromLabel();

        foreach (var prefab in prefabs)
            prefabLookup[prefab.name] = prefab;
        Debug.Log("building placable dictionary, with a size of " + prefabs.Count);
    }


    [ContextMenu("TEST: StartPlacing (currentPrefab)")]
    private void TestStartPlacingCurrent()
    {
        if (currentPrefab != null)
        {
            // The prefab is passed by value, so it survives the Reset inside StartPlacing and is
            // assigned again as currentPrefab.
            StartPlacing(currentPrefab);
            Debug.Log("StartPlacing() aufgerufen mit currentPrefab: " + currentPrefab.name);
        }
        else
        {
            Debug.LogWarning("currentPrefab ist nicht gesetzt.");
        }
    }



    [ContextMenu("TEST: Confirm Placement (current)")]
    public void TestConfirmPlacement()
    {
        if (previewInstance == null)
        {
            Debug.LogWarning("Kein Vorschauobjekt aktiv.");
            return;
        }

        // Confirm may end without placing anything if the spot is invalid, but this message is
        // logged either way.
        Confirm();
        Debug.Log("Platzierung abgeschlossen.");
    }

    [ContextMenu("TEST: Save Placement")]
    public void TestSave()
    {
        if (placementSaveFile == null)
        {
            Debug.LogWarning("placementSaveFile nicht gesetzt.");
            return;
        }

        // SavePlacement is async void, so this message is logged before the write finishes.
        SavePlacement(placementSaveFile);
        Debug.Log("Platzierte Objekte gespeichert.");
    }

    [ContextMenu("TEST: Load Placement")]
    public async void TestLoad()
    {
        if (placementSaveFile == null)
        {
            Debug.LogWarning("placementSaveFile nicht gesetzt.");
            return;
        }
        if (prefabLookup.Count == 0)
        {
            Debug.Log("Kein Prefab-Cache vorhanden. Lade...");
            // Waits for the lookup first, so every saved ID whose prefab is labelled can be found.
            await BuildPrefabLookup();
        }

        // LoadPlacement is async void, so the message below is logged before any object exists.
        LoadPlacement(placementSaveFile);
        Debug.Log("Platzierte Objekte geladen.");
    }

    private void StripSnapshotData(GameObject obj)
    {
        // Passing true also finds snapshot_data components on inactive children.
        foreach (var comp in obj.GetComponentsInChildren<snapshot_data>(true))
        {
            Destroy(comp);
        }
    }

}
