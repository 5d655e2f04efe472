/*
 * Sends the local player to SpawnManager's spawn position and rotation through
 * Server.TeleportPlayer. It retries while the player isn't ready, is driving the boat, or has no
 * spawn point yet.
 */
using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// Back to camp: teleports the player to the spawn point through
/// Server.TeleportPlayer.
/// </summary>
[Effect("teleport_spawn")]
public class TeleportToSpawn : Effect
{
	public TeleportToSpawn(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
		if (HTF.IsDrivingBoat)
			return EffectResponse.Retry(request.id, "The player is at the boat's wheel.");

		var spawnPos = SpawnManager.PlayerSpawnPos;
		// A zero vector counts as no spawn point set, so the player is never sent to the world
		// origin.
		if (spawnPos == Vector3.zero)
			return EffectResponse.Retry(request.id, "There's no camp to send them back to yet.");

		Server.Instance.TeleportPlayer(player, spawnPos, SpawnManager.PlayerSpawnRot);

		Mod.ShowGameUiMessage("Back to camp you go!");
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
