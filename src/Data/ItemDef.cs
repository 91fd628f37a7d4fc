namespace Bretaheim.Data;

using System;

/// <summary>
/// An item definition: the prefab it is built from and its own name, kind and effects.
/// </summary>
public class ItemDef
{
    public string Prefab;

    public string Base;
    public string Name;
    public ItemKind Kind;

    public string Tint;

    public string PartOf;
    public string Effect;
    public string Use;
    /// <summary>
    /// Differs when Base is set to something other than Prefab. Two nulls count as the same.
    /// </summary>
    public bool IsOurs => Prefab != Base;

    /// <summary>
    /// -1 for Id and Spell marks an unset value.
    /// </summary>
    public int Id = -1;
    public string[] Extra = Array.Empty<string>();

    public int Spell = -1;
}
