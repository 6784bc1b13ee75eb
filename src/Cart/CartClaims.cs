using System.Collections.Generic;
using UnityEngine;

namespace PrivoNex.Cart
{
    // One cart per player: a claim is refused while another player holds the cart,
    // unless the host turns Cart.OverrideClaims on.
    internal static class CartClaims
    {
        internal enum Result { Claimed, Overrode, AlreadyOwned, Taken, NoCart }

        /// <summary>
        /// Keyed by cart, so finding a player's cart means scanning the values.
        /// </summary>
        static readonly Dictionary<CartPilotController, PlayerAvatar> Owners =
            new Dictionary<CartPilotController, PlayerAvatar>();

        internal static Result Claim(CartPilotController cart, PlayerAvatar requester)
        {
            // Pruning first means a destroyed cart or a departed player never counts as an owner.
            Prune();
            if (cart == null || requester == null) return Result.NoCart;
            PlayerAvatar owner;
            Owners.TryGetValue(cart, out owner);
            if (owner == requester) return Result.AlreadyOwned;
            // A missing override setting counts as off, so a held cart is refused.
            if (owner != null)
            {
                // a cart somebody else was holding is changing hands:
                // halt it before it wanders off
                if (Cfg.CartOverrideClaims == null || !Cfg.CartOverrideClaims.Value)
                    return Result.Taken;
                cart.Halt();
            }
            // A cart the requester held before is released, so they hold one cart only.
            Release(requester);
            Owners[cart] = requester;
            return owner != null ? Result.Overrode : Result.Claimed;
        }

        // true when the requester owned one; false when they did not
        internal static bool Release(PlayerAvatar requester)
        {
            CartPilotController cart = FindOf(requester);
            if (cart == null) return false;
            // Removing the claim also stops the cart, so a released cart does not keep driving.
            Owners.Remove(cart);
            cart.Halt();
            return true;
        }

        internal static CartPilotController FindOf(PlayerAvatar avatar)
        {
            if (avatar == null) return null;
            foreach (KeyValuePair<CartPilotController, PlayerAvatar> kv in Owners)
            {
                if (kv.Value == avatar) return kv.Key;
            }
            return null;
        }

        internal static PlayerAvatar OwnerOf(CartPilotController cart)
        {
            PlayerAvatar owner;
            if (cart == null || !Owners.TryGetValue(cart, out owner)) return null;
            return owner;
        }

        // The cart nearest to the given position.
        internal static CartPilotController Nearest(Vector3 pos)
        {
            CartPilotController best = null;
            // Squared distances keep the same ordering without a square root. Ties keep the first
            // cart found, and with no carts the result is null.
            float bestSqr = float.MaxValue;
            foreach (CartPilotController cart in CartPilotController.All)
            {
                if (cart == null) continue;
                float sqr = (cart.transform.position - pos).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = cart; }
            }
            return best;
        }

        internal static void Forget(PlayerAvatar avatar)
        {
            Prune();
        }

        internal static void Clear()
        {
            // Drops every claim without halting any cart.
            Owners.Clear();
        }

        internal static int Count { get { return Owners.Count; } }

        static void Prune()
        {
            // Dead entries are gathered first because the dictionary cannot change while it is
            // being enumerated. The list is allocated only once a dead entry turns up.
            List<CartPilotController> dead = null;
            foreach (KeyValuePair<CartPilotController, PlayerAvatar> kv in Owners)
            {
                // Unity's == null is true for destroyed objects, so this catches removed carts as
                // well as removed players.
                if (kv.Key == null || kv.Value == null)
                {
                    if (dead == null) dead = new List<CartPilotController>();
                    dead.Add(kv.Key);
                }
            }
            if (dead == null) return;
            for (int i = 0; i < dead.Count; i++) Owners.Remove(dead[i]);
        }
    }
}
