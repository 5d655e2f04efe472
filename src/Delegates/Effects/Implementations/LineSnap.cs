/*
 * Frees whatever is hooked on the held fishing rod's bait through Server.ReleaseItemFromBait, then
 * plays the game's snap sound and names the lost item. When there is no rod in hand or nothing on
 * the bait, the effect returns a Retry.
 */
using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// Cut the line mid-fight: whatever is on the bait gets away.
/// </summary>
[Effect("line_snap")]
public class LineSnap : Effect
{
	public LineSnap(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		var rod = player.Holding.HeldItem?.FishingRod;
		Item fish = null;
		// Any exception while reading the bait leaves fish null, so the effect answers with a
		// Retry instead of throwing.
		try { fish = rod?.Bait?.ItemOnBait; }
		catch { }
		if (rod == null || fish == null)
			return EffectResponse.Retry(request.id, "Nothing's on the line right now.");

		// The name is read before the release, while the item is still on the bait.
		var label = Butterfingers.SafeName(fish);

		Server.Instance.ReleaseItemFromBait(rod);

		// The game's own line-snap sound.
		try { AudioManager.PlayPlayerClip("FishingRodBaitSnap_WithOutTension", player, false, AudioDistance.Large, 1f, 0f); }
		catch { }

		Mod.ShowGameUiMessage($"SNAP! The {label} got away.");
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
