using System;
using System.Numerics;

namespace Bretaheim.Data;

public static class Ultima
{
    public const float Scale = 10;

    // Damage 99 always goes through; armour absorbs 1..armour; undead halve what is not a spell.
    public static int Damage(int damage, int armour, bool undead, bool spell, Random rnd)
    {
        // 99 skips armour and the undead halving.
        if (damage == 99) return 99;
        int d = armour > 0 ? damage - rnd.Next(1, armour + 1) : damage;
        // Integer halving rounds down, so 1 becomes 0.
        if (undead && !spell) d /= 2;
        return Math.Max(0, d);
    }

    // Uniform on 1..attack.
    public static int WeaponRoll(int attack, Random rnd) => attack <= 1 || attack == 99 ? attack : rnd.Next(1, attack + 1);
}
