using ConnectorLib.JSON;
using UnityEngine;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// "Yeet!" - knocks the local player's body up into the air through the game's
/// own Movement.Knockback, with a small camera kick.
/// </summary>
[Effect("launch")]
public class Launch : Effect
{
	private const float FORCE = 16f;

	public Launch(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
		// No knockback while steering the boat; the request retries instead.
		if (HTF.IsDrivingBoat)
			return EffectResponse.Retry(request.id, "The player is at the boat's wheel.");

		// Mostly upward: 16 up plus a random offset of length up to 2, so each launch leans a
		// little.
		player.Movement.Knockback(Vector3.up * FORCE + Random.insideUnitSphere * 2f);

		try
		{
			// A failing camera kick is ignored; the launch has already happened.
			player.Camera.Recoil(new Vector2(2f, 6f));
		}
		catch
		{
		}

		Mod.ShowGameUiMessage("YEET!");
		return new EffectResponse(request.id, EffectStatus.Success);
	}
}
