using ConnectorLib.JSON;
using PriroTia.Harmony;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// Shared logic for "force the player to hold a specific item". The player must not
    /// already be holding an item that is still initializing. The item is then handed over
    /// through <c>Server.BuyItem</c>.
    /// </summary>
    internal static class Give
    {
        /// <summary>Gives <paramref name="prefab"/> to <paramref name="p"/>.</summary>
        /// <returns>
        /// A retry response if the player's hands are busy, otherwise <c>null</c>.
        /// </returns>
        public static EffectResponse TryGive(EffectRequest request, Player p, Item prefab)
        {
            // An item still initializing in hand would be passed to BuyItem as the item to
            // replace, so the request is retried instead of failed.
            if (p.Holding.UninitializedHeldItem != null)
            {
                return EffectResponse.Retry(request.id, "The player's hands are busy.");
            }

            Item current = p.Holding.HeldItem;  // null if empty-handed

            // Slightly in front of the player's camera.
            Vector3 position = p.CamObject.position + p.CamObject.forward * 0.8f;

            // The current held item, possibly null, is passed along so the given item takes its
            // place; the spawn point sits 0.8 units along the camera's forward.
            Server.Instance.BuyItem(prefab.ID, p, current, position, p.CurPlayerRot, true);

            // Null means success to the caller; only the busy-hands case produces a response.
            return null;
        }
    }
}
