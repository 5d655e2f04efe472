using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// "Boss slayer!" - ends the current boss fight outright with one big hit on
/// the boss, dealt in the local player's name.
/// </summary>
[Effect("kill_boss")]
public class KillBoss : Effect
{
	public KillBoss(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectAudience Audience => EffectAudience.Everyone;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		// Retry rather than fail, since the player may still be loading or respawning and become
		// ready later.
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		// The game's own accessor for the current boss, or null.
		Creature boss = null;
		// If the accessor throws, boss stays null and the request is retried rather than failed.
		try { boss = BossManager.Boss; } catch { }
		if (boss == null || boss.IsDead)
			return EffectResponse.Retry(request.id, "There's no boss to slay right now.");

		// Retry while the boss can't be hurt; a retry lands once that clears.
		try
		{
			// If the immortality check itself throws, it is skipped and the hit goes ahead.
			if (BossManager.IsImmortal)
				return EffectResponse.Retry(request.id, "The boss can't be hurt right now - try again in a moment.");
		}
		catch
		{
		}

		var bossLabel = Butterfingers.SafeName(boss);

		// Pass an explicit damage well past any boss's life pool - one strike ends the fight.
		boss.LocalHit(boss.transform, boss.transform.position, Vector3.up, player, 999999);

		Mod.ShowGameUiMessage($"Boss slayer! Down goes the {bossLabel}.");
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
