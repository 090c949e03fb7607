/*
 * Exposes a weapon's serialized hand type as read-only, defaulting to one hand.
 */
using UnityEngine;

public class Weapon : MonoBehaviour
{
    [SerializeField] private WeaponHandType handType = WeaponHandType.OneHand;
    public WeaponHandType HandType => handType;
}
