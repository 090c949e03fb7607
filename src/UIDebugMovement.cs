/*
 * Turns the linked PlayerControl's debug mode on while this component is enabled and off when it
 * is disabled.
 */
using UnityEngine;
public class UIDebugMovement : MonoBehaviour
{
    [SerializeField] private PlayerControl control;
    private void OnEnable()
    {
        control.Debug(true);
    }
    private void OnDisable()
    {
        control.Debug(false);
    }
}
