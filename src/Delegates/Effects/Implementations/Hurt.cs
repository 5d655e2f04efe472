using System;
using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// Hit the player through the game's own damage path, Server.HitPlayer.
/// The damage is capped so the player is always left with at least 1 HP.
/// </summary>
[Effect("hurt")]
public class Hurt : Effect
{
	private const int DAMAGE = 25;

	public Hurt(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		var hp = player.Vitals.Health;
		// Capped at one below current health: 100 HP takes 25, 10 HP takes 9, 1 HP takes 0 and
		// retries.
		var amount = Math.Min(DAMAGE, hp - 1);
		if (amount <= 0)
			return EffectResponse.Retry(request.id, "The player is already at death's door.");

		// The hit is placed at the player's own position with a zero direction vector.
		Server.Instance.HitPlayer(player, amount, Vector3.zero, player.Transform.position, 1);

		Mod.ShowGameUiMessage($"Ouch! -{amount} HP");
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
