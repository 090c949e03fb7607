using UnityEngine;

[RequireComponent(typeof(Inspector))]
public class Inspector_Handle : MonoBehaviour
{
    [SerializeField] private float moveSpeed = 10;
    [SerializeField] private float rotationSpeed = 50;
    [SerializeField] private float zoomSpeed = 10;
    [SerializeField] private float borderDistance = 1.2f;

    [SerializeField] private bool invertDelta = true;

    private bool isLeftMouseHeld = false;
    private Vector2 moveInput = Vector2.zero;

    public void OnClick(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        // A press is ignored unless an inspection is running; a release always clears the held state.
        if (!Inspector.Instance.busy && !context.canceled) return;

        float read = context.ReadValue<float>();
        if (read > 0)
        {
            isLeftMouseHeld = true;
        }
        else
        {
            isLeftMouseHeld = false;
        }
    }

    void Update()
    {
        if (!Inspector.Instance.busy) return;
        if (moveInput != Vector2.zero)
        {
            
            // Move applies speed and deltaTime, so only the input direction is passed.
            Vector3 movement = new Vector3(moveInput.x, 0, moveInput.y);
            if (invertDelta)
                movement *= -1;
            // The Z of the input vector is passed as Move's vertical component.
            Inspector.Instance.Move(new Vector2(movement.x, movement.z), moveSpeed, borderDistance);
        }
    }

    public void OnPoint(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        if (!Inspector.Instance.busy) return;
        Vector2 input = context.ReadValue<Vector2>();
        if (invertDelta)
            input *= -1;
        // Pointer deltas rotate only while the click action reads above zero.
        if (isLeftMouseHeld)
        {
            Inspector.Instance.Rotate(input, rotationSpeed);
        }
    }

    public void OnScrollWheel(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        if (!Inspector.Instance.busy) return;
        // Only the vertical scroll component is used for zoom.
        float scrollWheelInput = context.ReadValue<Vector2>().y;
        Inspector.Instance.Zoom(scrollWheelInput, zoomSpeed, borderDistance);
    }

    public void OnMove(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        // Stored whatever the inspector's state, so a key released while idle clears it; Update
        // applies it while busy until the action reports zero.
        moveInput = context.ReadValue<Vector2>();
    }
}
