/*
 * Holds the list of Interaction entries for an object and fills each one from its preset data when
 * the component is enabled. It exposes the first entry as quickInteract, refreshed every frame.
 * Select raises OnSelected or OnDeselected, and the title can be overridden by an Item or a
 * string.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class Interactable : MonoBehaviour
{
    [Header("Interactions")]
    [SerializeField] public List<Interaction> Interactions;

    [Header("Title Override")]
    [SerializeField] private Item titleItem; // Optional Item for title override
    [SerializeField] private string titleOverride; // Optional string for title override

    public UnityEvent OnSelected;
    public UnityEvent OnDeselected;

    [HideInInspector] public Interaction quickInteract = null;

    public Item TitleItem => titleItem;
    public string TitleOverride => titleOverride;    

    async void OnEnable()
    {
        // Run InteractInfo async
        if (Interactions != null && Interactions.Count > 0)
        {
            // Entries are filled one at a time in list order, each awaited before the next one
            // starts.
            foreach (Interaction interaction in Interactions)
                await interaction.SetDataAsync();
        }

    }

    void Update()
    {
        // Recomputed every frame, so changes to the list, including emptying it, reach
        // quickInteract by the next Update.
        if (Interactions != null && Interactions.Count > 0)
            quickInteract = Interactions[0];
        else
            quickInteract = null;
    }

    public void Select(bool state)
    {
        if (state)
        {
            OnSelected?.Invoke();
        }
        else
        {
            OnDeselected?.Invoke();
        }
    }

    public void Inspect()
    {
        gameObject.transform.Inspect();
    }

}
