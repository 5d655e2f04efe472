using HarmonyLib;
using UnityEngine;

namespace PriroTia.Harmony
{
    /// <summary>
    /// While Active, turns the movement input round on its way into PlayerMovement, so forward
    /// walks back and left walks right. PriroTiaMod.Awake applies it with PatchAll.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Move))]
    public static class ReverseMovePatch
    {
        /// <summary>Set by reverse_controls while it runs; its cleanup sets it back.</summary>
        public static volatile bool Active;

        private static void Prefix(ref Vector2 input)
        {
            if (Active)
                input = -input;
        }
    }
}
