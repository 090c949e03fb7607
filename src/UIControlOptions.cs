/*
 * Shows the controls settings page inside the parent document's "Container" element and builds it
 * from ControlManager's settings. Two sliders update camera sensitivity live and save the mapping
 * on pointer release. GenerateBindingUI builds one row per configured button binding, with the
 * action name, its current key text and a Rebind button, and sorts the rows into menu, movement
 * and weapon groups by count. A rebind shows a prompt and hands off to
 * ControlManager.RebindAction. On completion it shows a success message, hides it after one second
 * and rebuilds every row.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class UIControlOptions : MonoBehaviour
{
    [SerializeField] private UIDocument parentDocument; 
    [SerializeField] private UIDocument controlDocument;
    
    [SerializeField] private GameObject rebindPromptDocument;
    [SerializeField] private GameObject rebindSuccessDocument;

    // pathway for ui control doc to generate buttons into by bracket count
    [SerializeField] private int[] brackets = new int[3];
    
    private void OnEnable()
    {
        VisualElement container = parentDocument.rootVisualElement.Q<VisualElement>("Container");
        container.Clear();
        
        container.Add(controlDocument.rootVisualElement);
        
        GenerateBindingUI();
        SliderBind();
    }
    
    private void OnDisable()
    {
        VisualElement container = parentDocument.rootVisualElement.Q<VisualElement>("Container");
        container.Clear();
    }

    private void SliderBind()
    {
        VisualElement root = controlDocument.rootVisualElement;
        
        Slider sliderCamX = root.Q<Slider>("CameraSensitivityX");
        Slider sliderCamY = root.Q<Slider>("CameraSensitivityY");
        
        sliderCamX.SetValueWithoutNotify(ControlManager.instance.Settings.CameraSensX);
        sliderCamY.SetValueWithoutNotify(ControlManager.instance.Settings.CameraSensY);
        
        // Each slider also passes the other slider's current value, so both axes are always sent
        // together.
        sliderCamX.RegisterValueChangedCallback(evt => ControlManager.instance.SetMouseSensitivity(evt.newValue, sliderCamY.value));
        sliderCamY.RegisterValueChangedCallback(evt => ControlManager.instance.SetMouseSensitivity(sliderCamX.value, evt.newValue));
        
        // Saving happens on pointer release, not on each value change during a drag.
        sliderCamX.RegisterCallback<PointerUpEvent>(a => ControlManager.instance.SaveCustomMapping(), TrickleDown.NoTrickleDown);
        sliderCamY.RegisterCallback<PointerUpEvent>(a => ControlManager.instance.SaveCustomMapping(), TrickleDown.NoTrickleDown);
    }

    private void GenerateBindingUI()
    {
        VisualElement root = controlDocument.rootVisualElement;
        VisualElement container = root.Q<VisualElement>("BindingsContainer");
        
        VisualElement menuBindings = container.Q<VisualElement>("menus");
        VisualElement movementBindings = container.Q<VisualElement>("movement");
        VisualElement weaponBindings = container.Q<VisualElement>("weapon");

        // Clearing the groups first lets GenerateBindingUI run again after a rebind without
        // duplicating rows.
        menuBindings.Clear();
        movementBindings.Clear();
        weaponBindings.Clear();
        
        int count = 0;
        
        foreach (var entry in ControlManager.instance.Settings.buttonBindings)
        {
            var action = ControlManager.instance.PlayerInput.actions.FindAction(entry.actionName);
            // Entries whose action is missing are skipped before count advances, so they do not
            // shift the group assignment.
            if (action == null)
                continue;

            // Positive and Negative select that named part of a composite; any other part takes
            // the first non-composite-part binding.
            int idx = entry.bindingPart switch
            {
                BindingPart.Positive => FindCompositeBindingIndex(action, "positive"),
                BindingPart.Negative => FindCompositeBindingIndex(action, "negative"),
                _ => FindBindingIndex(action)
            };
            
            // The text stays "[Unbound]" when no index is found or when ToDisplayString throws; a
            // throw only logs a warning.
            string display = "[Unbound]";
            if (idx >= 0)
            {
                try
                {
                    display = action.bindings[idx].ToDisplayString();
                }
                catch
                {
                    Debug.LogWarning("ToDisplayString() fehlgeschlagen für " + entry.actionName);
                }
            }
            
            //Default Root for displaying a key / button
            var entryRoot = new VisualElement { name = "Item_Container"};
            entryRoot.style.flexDirection = FlexDirection.Row;
            entryRoot.style.justifyContent = Justify.SpaceBetween;
            entryRoot.style.width = Length.Percent(100);

            //# Elements:
            // - Action Label: name of the action
            // - Container: Key and ReBind Button
            var lblAction = new Label(entry.displayName) { name = entry.displayName };
            entryRoot.Add(lblAction);
            
            var containerRoot = new VisualElement();
            containerRoot.style.flexDirection = FlexDirection.Row;
            containerRoot.style.justifyContent = Justify.SpaceBetween;
            containerRoot.style.width = Length.Percent(50);
            
            //# Elements:
            // - Key: "Left Shift" etc.
            // - ReBind Button: Listens to the input and rebinds the action
            var lbl = new Label(display) { name = "KeyDisplay" + entry.displayName.Replace(" ", "") };
            // Names drop spaces from the display name, so "Move Left" yields KeyDisplayMoveLeft
            // and RebindMoveLeft.
            var btnRebind = new Button { text = "Rebind", name = "Rebind" + entry.displayName.Replace(" ", "") };
            btnRebind.clicked += () =>
            {
                rebindPromptDocument.SetActive(true);
                rebindSuccessDocument.SetActive(false);
                
                // The part is passed lowercased ("positive" or "negative"), or as null when the
                // binding is not a composite part.
                string part = entry.bindingPart == BindingPart.None ? null : entry.bindingPart.ToString().ToLower();
                ControlManager.instance.RebindAction(entry.actionName, part, () =>
                {
                    rebindPromptDocument.SetActive(false);
                    rebindSuccessDocument.SetActive(true);
                    Invoke(nameof(HideRebindSuccess), 1f);
                    
                    GenerateBindingUI();
                });
            };
            containerRoot.Add(lbl);
            containerRoot.Add(btnRebind);
            
            entryRoot.Add(containerRoot);

            count++;
            
            // Rows are grouped by running count against cumulative thresholds. With brackets {4,
            // 9, 12}, rows 1–4 go to menus, 5–9 to movement and 10–12 to weapon. Rows beyond
            // brackets[2] are built but added to no group.
            if (count <= brackets[0])
            {
                menuBindings.Add(entryRoot);
                continue;
            }
            
            if (count > brackets[0] && count <= brackets[1])
            {
                movementBindings.Add(entryRoot);
                continue;
            }
            
            if (count > brackets[1] && count <= brackets[2])
            {
                weaponBindings.Add(entryRoot);
                continue;
            }
        }
    }
    
    private void HideRebindSuccess()
    {
        rebindSuccessDocument.SetActive(false);
    }

    /// <summary>
    /// Returns the index of the first binding that is not a composite part, or -1 if there is none.
    /// </summary>
    private int FindBindingIndex(InputAction action)
    {
        for (int i = 0; i < action.bindings.Count; i++)
        {
            if (!action.bindings[i].isPartOfComposite)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// partName must equal the part's name exactly, including case.
    /// </summary>
    private int FindCompositeBindingIndex(InputAction action, string partName)
    {
        for (int i = 0; i < action.bindings.Count; i++)
        {
            if (action.bindings[i].isPartOfComposite
                && action.bindings[i].name == partName)
                return i;
        }
        return -1;
    }
}
