/*
 * Picks one weapon at random from HTF.WeaponPool and passes it to Give.TryGive for the local
 * player, then names it in an on-screen message. A player who isn't ready yields a Retry, and an
 * empty pool yields a Failure. Any refusal from TryGive is returned unchanged.
 */
using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// "Arms dealer!" - hands the local player a random weapon from the game's own
/// catalogue (HTF.WeaponPool), through Give.TryGive.
/// </summary>
[Effect("give_weapon")]
public class GiveWeapon : Effect
{
	public GiveWeapon(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		var pool = HTF.WeaponPool();
		if (pool.Count == 0)
			return EffectResponse.Failure(request.id, "No weapons in the game's catalogue.");

		// The integer Random.Range excludes its upper bound, so with 5 weapons the index runs 0 to
		// 4. The empty-pool check above keeps Range(0, 0) from being reached.
		var pick = pool[Random.Range(0, pool.Count)];
		var refused = Give.TryGive(request, player, pick);
		if (refused != null)
			return refused;

		Mod.ShowGameUiMessage($"Arms dealer: here's a {Butterfingers.SafeName(pick)}!");
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
