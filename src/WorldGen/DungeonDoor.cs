/*
 * Door and secret-wall components used by the built dungeon levels. They hold no entrance
 * reference: each looks up the entrance by dungeon index when used. A door toggle is recorded on
 * the entrance and shown at once. A struck secret wall rewrites its cell on the entrance.
 */
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>A dungeon door; its open state is kept by the entrance.</summary>
public class DungeonDoor : MonoBehaviour, Hoverable, Interactable
{
	public int D;
	public int Level;
	public int U;
	public int V;
	private string lockKind;
	private bool open;
	private float shutYaw;

	public void Init(int d, int level, int u, int v, string lockKind, float shutYaw)
	{
		D = d;
		Level = level;
		U = u;
		V = v;
		this.lockKind = lockKind;
		this.shutYaw = shutYaw;
	}

	public void Show(bool isOpen)
	{
		open = isOpen;
		// an open door turns 90 degrees from its shut yaw
		transform.localRotation = Quaternion.Euler(0, shutYaw - (open ? 90 : 0), 0);
	}

	/// <summary>
	/// Only a tap by the local player counts; holding or other users return false so the game can
	/// try other handling.
	/// </summary>
	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		if (hold || user is not Player p || p != Player.m_localPlayer)
		{
			return false;
		}
		// A lock blocks only opening a shut door; the message is shown and true is returned
		// without toggling, while an open locked door can still close.
		if (!open && lockKind != null)
		{
			p.Message(MessageHud.MessageType.Center, lockKind == "magic" ? "The portcullis is down." : TownDoors.LockedText(lockKind), 0, null);
			return true;
		}
		DungeonEntrance.Get(D)?.SetDoor(Level, U, V, !open);
		Show(!open);
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}

	public string GetHoverText() => Localization.instance.Localize("A heavy door\n[<color=yellow><b>$KEY_Use</b></color>] " + (open ? "Close" : "Open"));
	public string GetHoverName() => "A heavy door";
	public float GetHoverOffset() => 0.5f;
}

/// <summary>A secret wall that opens when the local player strikes it.</summary>
public class DungeonSecret : MonoBehaviour, IDestructible
{
	private int d;
	private int level;
	private int cell;
	private byte value;

	public void Init(int d, int level, int cell, byte value)
	{
		this.d = d;
		this.level = level;
		this.cell = cell;
		this.value = value;
	}

	public void Damage(HitData hit)
	{
		if (hit.GetAttacker() is not Player p || p != Player.m_localPlayer)
		{
			return;
		}
		DungeonEntrance e = DungeonEntrance.Get(d);
		// Cells hold 64 entries per level, so cell 5 on level 2 is index 133; only a cell whose
		// high nibble is 0xd0 reacts.
		if (e == null || (e.Cells[level * 64 + cell] & 0xf0) != 0xd0)
		{
			return;
		}
		p.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(35070).Trim(), 0, null);
		// Keeps only the 8 bit of the stored value under a high nibble of 0xe0, so value 0x0B
		// becomes 0xe8.
		e.SetCell(level, cell, (byte)((value & 8) + 0xe0));
	}

	public DestructibleType GetDestructibleType() => DestructibleType.Default;
}
