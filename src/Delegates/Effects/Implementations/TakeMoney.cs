using System;
using ConnectorLib.JSON;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// "Tax man!" - takes up to $150 from the wallet, to a floor of zero so
/// the effect can never push the wallet into the red.
/// </summary>
[Effect("take_money")]
public class TakeMoney : Effect
{
	public const string CODE = "take_money";

	internal const int AMOUNT = 150;

	public TakeMoney(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		// Never take more than the wallet holds.
		var held = HTF.Money;
		// An empty or negative wallet retries instead of succeeding with nothing taken.
		if (held <= 0)
			return EffectResponse.Retry(request.id, "The player is already broke.");

		// The amount shown to viewers: $90 held gives 90, $400 held gives 150.
		var amount = Math.Min(AMOUNT, held);

		if (HTF.IsHost)
		{
			if (MoneyManager.Instance == null)
				return EffectResponse.Retry(request.id, "The wallet isn't open yet.");
			Host(player);
		}
		else
		{
			var forwarded = Relay.RequestHost(request, CODE);
			if (forwarded.status != EffectStatus.Success)
				return forwarded;
		}

		Mod.ShowGameUiMessage($"Tax man: -${amount}.");
		return new EffectResponse(request.id, EffectStatus.Success);
	}

	/// <summary>
	/// Run on the HOST: clamp again at the moment of the call - the wallet may
	/// have changed during the relay round-trip.
	/// </summary>
	public static bool Host(Player target)
	{
		if (MoneyManager.Instance == null)
			return false;
		// The same clamp against the wallet as it stands now; an emptied wallet makes Host return
		// false without removing anything.
		var amount = Math.Min(AMOUNT, HTF.Money);
		if (amount <= 0)
			return false;

		MoneyManager.RemoveMoney(amount, target);
		return true;
	}
}
