/*
 * Records a scavenging run's outcome. It counts as a success if anyone survived, and LossRatio
 * reports 1 when nobody started, which avoids dividing by zero.
 */
using System;
using UnityEngine;

[Serializable]
public class ScavengeMissionResult
{
    public int lootValue;
    public int rarityScore;
    public int peopleStarted;
    public int peopleLost;
    public int peopleSurvived;
    public ResourceBundle loot;
    public bool IsSuccess => peopleSurvived > 0;
    public float LossRatio => peopleStarted == 0 ? 1f : (float)peopleLost / peopleStarted;

    public override string ToString()
    {
        return $"Loot: {lootValue}, Rare: {rarityScore}, Lost: {peopleLost}/{peopleStarted}";
    }
}
