/*
 * Holds integer amounts of eleven resource kinds and offers field-by-field addition and
 * subtraction, an affordability check, a plain sum, and in-place ammo conversion between
 * neighbouring calibers. Subtraction does not clamp, so fields can go negative.
 */
using System;
using UnityEngine;

[Serializable]
public struct ResourceBundle
{
    public int metal, rareMetal, fuel;
    public int ammoSmall, ammoMedium, ammoBig;
    public int explosives, construction, food, energy, people;

    public static ResourceBundle operator +(ResourceBundle a, ResourceBundle b) => new ResourceBundle
    {
        metal = a.metal + b.metal,
        rareMetal = a.rareMetal + b.rareMetal,
        fuel = a.fuel + b.fuel,
        ammoSmall = a.ammoSmall + b.ammoSmall,
        ammoMedium = a.ammoMedium + b.ammoMedium,
        ammoBig = a.ammoBig + b.ammoBig,
        explosives = a.explosives + b.explosives,
        construction = a.construction + b.construction,
        food = a.food + b.food,
        energy = a.energy + b.energy,
        people = a.people + b.people
    };

    public static ResourceBundle operator -(ResourceBundle a, ResourceBundle b) => new ResourceBundle
    {
        metal = a.metal - b.metal,
        rareMetal = a.rareMetal - b.rareMetal,
        fuel = a.fuel - b.fuel,
        ammoSmall = a.ammoSmall - b.ammoSmall,
        ammoMedium = a.ammoMedium - b.ammoMedium,
        ammoBig = a.ammoBig - b.ammoBig,
        explosives = a.explosives - b.explosives,
        construction = a.construction - b.construction,
        food = a.food - b.food,
        energy = a.energy - b.energy,
        people = a.people - b.people,
    };

    /// <summary>
    /// Every field must be at least the cost's value. A single short field fails the whole check,
    /// people included.
    /// </summary>
    public readonly bool HasEnough(ResourceBundle cost)
    {
        return metal >= cost.metal
            && rareMetal >= cost.rareMetal
            && fuel >= cost.fuel
            && ammoSmall >= cost.ammoSmall
            && ammoMedium >= cost.ammoMedium
            && ammoBig >= cost.ammoBig
            && explosives >= cost.explosives
            && construction >= cost.construction
            && food >= cost.food
            && energy >= cost.energy
            && people >= cost.people;//people are soldiers here! you need to have x people to add this cost
    }

    public int Total() => metal + rareMetal + fuel + ammoSmall + ammoMedium + ammoBig + explosives + construction + food + energy + people;

    /// <summary>
    /// Converts ammo between types with variable loss.
    /// lossRate: fraction of units lost during conversion (0.25 = 25%)
    /// </summary>
    public void ConvertAmmo(AmmoConversion conversion, float lossRate = 0.25f)
    {
        switch (conversion)
        {
            case AmmoConversion.SmallToMedium:
                // Upward conversion consumes pairs. With 7 small ammo and lossRate 0.25, convertS
                // is 3 and six small are removed. The loss is (int)0.75 = 0, so 3 medium are added
                // and 1 small remains.
                int convertS = ammoSmall / 2;
                int lossS = (int)(convertS * lossRate);
                ammoSmall -= convertS * 2;
                ammoMedium += (convertS - lossS);
                break;

            case AmmoConversion.MediumToBig:
                int convertM = ammoMedium / 2;
                int lossM = (int)(convertM * lossRate);
                ammoMedium -= convertM * 2;
                ammoBig += (convertM - lossM);
                break;

            case AmmoConversion.BigToMedium:
                // Downward conversion uses the whole stock, and each unit yields two. With 5 big
                // ammo that makes 10 medium, minus a loss of (int)2.5 = 2, so 8 medium are added
                // and big drops to 0.
                int convertB = ammoBig;
                int producedMediumB = convertB * 2;
                int lossB = (int)(producedMediumB * lossRate);
                ammoBig -= convertB;
                ammoMedium += (producedMediumB - lossB);
                break;

            case AmmoConversion.MediumToSmall:
                int convertMtoS = ammoMedium;
                int producedSmall = convertMtoS * 2;
                int lossMtoS = (int)(producedSmall * lossRate);
                ammoMedium -= convertMtoS;
                ammoSmall += (producedSmall - lossMtoS);
                break;
        }
    }

}
