using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// Dump everything the player carries - held item plus every inventory slot - in
/// front of them, through Server.DropAllItems.
/// </summary>
[Effect("yard_sale")]
public class YardSale : Effect
{
	public YardSale(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		var hasHeld = player.Holding.HeldItem != null;
		// An exception while scanning the slots leaves hasPouch false, so only a held item keeps
		// the effect going.
		var hasPouch = false;
		try
		{
			foreach (var slot in player.Inventory._items)
				if (slot.Value != null)
				{
					hasPouch = true;
					break;
				}
		}
		catch
		{
		}
		// Retry rather than succeed when there is nothing to drop.
		if (!hasHeld && !hasPouch)
			return EffectResponse.Retry(request.id, "The player's pockets are already empty.");

		// A little in front of the player and a touch above their position.
		var dropPos = player.Transform.position + player.CurPlayerRot * Vector3.forward * 1.2f + Vector3.up * 0.5f;

		Server.Instance.DropAllItems(player, dropPos, player.CurPlayerRot);

		Mod.ShowGameUiMessage("Yard sale! Everything on the floor.");
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
