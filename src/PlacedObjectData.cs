/*
 * Holds one placed object's save key, pose and live, unsaved GameObject reference.
 */
using UnityEngine;

[System.Serializable]
public class PlacedObjectData
{
    public string prefabID;
    public Vector3 position;
    public Quaternion rotation;

    [System.NonSerialized]
    public GameObject instance; // Laufzeitreferenz (nicht serialisiert)
}
