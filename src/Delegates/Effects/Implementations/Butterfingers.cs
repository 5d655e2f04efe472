using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// Drop what the player is holding - in the hand, not the inventory - through
/// the game's own Item.Drop, flung forward along the look direction.
/// </summary>
[Effect("butterfingers")]
public class Butterfingers : Effect
{
	public Butterfingers(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		// Only an item actually in the hand is a target.
		var held = player.Holding.HeldItem;
		// An item still flagged as in the inventory counts as not held, so the effect retries.
		if (held == null || held.IsInInventory)
			return EffectResponse.Retry(request.id, "The player isn't holding anything.");

		var name = SafeName(held);

		// Forward along the look camera, with a little lift.
		var velocity = player.CamObject.forward * 12f + Vector3.up * 4f;

		// Launch velocity is 12 along the camera's forward plus 4 up; the third argument is a
		// random vector of length up to 8.
		held.Drop(true, velocity, UnityEngine.Random.insideUnitSphere * 8f);

		Mod.ShowGameUiMessage($"Butterfingers! There goes the {name}.");
		return new EffectResponse(request.id, EffectStatus.Success);
	}

	/// <summary>The item's name, or "thing" if it can't be read.</summary>
	internal static string SafeName(Item item)
	{
		// Any exception from GetName falls back to "thing", so building the message never throws;
		// other effects share this.
		try { return item.GetName(); }
		catch { return "thing"; }
	}
}
