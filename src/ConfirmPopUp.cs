using UnityEngine;

/// <summary>
/// Marks the confirmation pop-up object UIManager opens and closes.
/// </summary>
public class ConfirmPopUp : MonoBehaviour
{
}
