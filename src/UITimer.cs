using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The clock overlay (UIManager's timer, UI/Timer.uxml): day and time of the TimeManager, kept
/// current each frame while a level runs; hidden on the main menu and while a level loads.
/// </summary>
public class UITimer : MonoBehaviour
{
    [SerializeField] private UIDocument document;

    void Update()
    {
        var clock = document.rootVisualElement?.Q<Label>("Clock");
        if (clock == null) return;

        bool inLevel = !GameManager.instance.IsMainMenu() && LevelManager.instance.SubSceneLoadProgress >= 1f;
        clock.style.display = inLevel ? DisplayStyle.Flex : DisplayStyle.None;
        if (inLevel)
            clock.text = $"Day {TimeManager.instance.currentDay}  {TimeManager.instance.GetDigitalClockTime()}";
    }
}
