using UnityEngine;

/// <summary>
/// Marks the research pop-up object UIManager opens through OpenResearchPopUp.
/// </summary>
public class ResearchPopUp : MonoBehaviour
{
}
