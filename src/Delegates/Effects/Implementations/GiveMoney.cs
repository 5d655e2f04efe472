using ConnectorLib.JSON;


namespace PriroTia.Delegates.Effects.Implementations;


/// <summary>
/// "Tip jar!" - hands the local player $150. On the host the money is added
/// directly; a client relays the request to the host, so it lands in the
/// shared wallet.
/// </summary>
[Effect("give_money")]
public class GiveMoney : Effect
{
	/// <summary>
	/// Passed to Relay.RequestHost with the request; kept equal to the [Effect] code.
	/// </summary>
	public const string CODE = "give_money";

	internal const int AMOUNT = 150;

	public GiveMoney(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

	public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

	public override EffectResponse Start(EffectRequest request)
	{
		var player = HTF.LocalPlayer;
		if (player == null || !HTF.PlayerReady)
			return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

		if (HTF.IsHost)
		{
			// Checked here as well as in Host so a closed wallet gives a retry, not a silent
			// success.
			if (MoneyManager.Instance == null)
				return EffectResponse.Retry(request.id, "The wallet isn't open yet.");
			Host(player);
		}
		else
		{
			// A client never touches MoneyManager itself; a refused relay answer is returned as
			// is, with no message shown.
			var forwarded = Relay.RequestHost(request, CODE);
			if (forwarded.status != EffectStatus.Success)
				return forwarded;
		}

		Mod.ShowGameUiMessage($"Tip jar: +${AMOUNT}!");
		return new EffectResponse(request.id, EffectStatus.Success);
	}

	/// <summary>Run on the host: add AMOUNT to the shared wallet.</summary>
	public static bool Host(Player target)
	{
		if (MoneyManager.Instance == null)
			return false;
		MoneyManager.AddMoney(AMOUNT, target);
		return true;
	}
}
