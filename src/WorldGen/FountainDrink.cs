namespace Bretaheim.WorldGen;

using UnityEngine;

/// <summary>A fountain the local player can drink from.</summary>
/// <remarks>
/// One touch fills stamina to the full and shows a message.
/// </remarks>
public class FountainDrink : MonoBehaviour, Interactable, Hoverable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding down use, or a user who is not the local player, does nothing.
        if (hold || user is not Player p || p != Player.m_localPlayer) return false;
        // Adding the full maximum tops stamina up from any level.
        p.AddStamina(p.GetMaxStamina());
        p.Message(MessageHud.MessageType.Center, Furnishings.Say(29408));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(Furnishings.Say(29340) + "\n[<color=yellow><b>$KEY_Use</b></color>] Drink");
    public string GetHoverName() => "Fountain";
    public float GetHoverOffset() => 1f;
}
