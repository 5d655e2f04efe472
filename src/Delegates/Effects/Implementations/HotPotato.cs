using System;
using BepInEx.Core.Logging.Interpolation;
using ConnectorLib.JSON;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// "Hot potato!" - gives the player a dynamite stick and lights it as soon as it
/// is in their hand, so they're dealt a live throw.
///
/// Lighting is one extra Explosive.PrimaryInput() call once the stick is held.
/// </summary>
[Effect("hot_potato")]
public class HotPotato : Effect
{
	public HotPotato(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		var dynamite = HTF.ExplosivePrefab();
		if (dynamite == null)
			return EffectResponse.Failure(request.id, "No explosive in the game's catalogue.");

		var refused = Give.TryGive(request, player, dynamite);
		if (refused != null)
			return refused;

		// Captured so the check below matches the explosive type handed out, not whatever else
		// gets held.
		var wantedId = dynamite.ID;

		// Light it once it's in the hand - not before: the held item must be the
		// given explosive and the hand must not be mid-equip.
		HTF.RunWhen(
			() =>
			{
				// LocalPlayer is read again on every check, since it may change or go null during
				// the wait.
				var held = HTF.LocalPlayer?.Holding.HeldItem;
				return held != null && held.ID == wantedId && held.Explosive != null
					&& HTF.LocalPlayer.Holding.UninitializedHeldItem == null;
			},
			() =>
			{
				// The hand may have changed after the condition passed; any throw while lighting
				// is logged, not raised.
				try
				{
					var stick = HTF.LocalPlayer?.Holding.HeldItem;
					if (stick == null) return;
					// The empty callback context stands in for the input action.
					stick.Explosive.PrimaryInput(new InputAction.CallbackContext());
					Mod.ShowGameUiMessage("HOT POTATO - it's lit, THROW IT!");
				}
				catch (Exception ex)
				{
					Mod.Logger.LogWarning($"hot_potato: could not light the fuse: {ex.Message}");
				}
			},
			4f);

		// Success is reported once the stick is given; lighting happens later, or never if the
		// condition is not met.
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
