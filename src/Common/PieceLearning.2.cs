using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>
    /// Putting a piece into the player's known recipes, and asking which pieces and materials are known.
    /// </summary>
    public static class PieceLearning
    {
        /// <summary>
        /// Access goes through Harmony field refs because the player's known-recipe and
        /// known-material sets are not public.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Recipes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");

        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Materials =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");

        /// <summary>True while the player already knows this piece's recipe, by Piece.m_name.</summary>
        /// <param name="p">The player; null answers false.</param>
        /// <param name="piece">The piece's own component; null answers false.</param>
        public static bool KnowsPiece(Player p, Piece piece)
        {
            // Recipes are keyed by Piece.m_name, the display token, not by the prefab name Learn
            // takes.
            return p != null && piece != null && Recipes(p).Contains(piece.m_name);
        }

        /// <summary>True while the player already knows this material item.</summary>
        /// <param name="p">The player; null answers false.</param>
        /// <param name="itemPrefab">The material's prefab name, as ObjectDB.GetItemPrefab takes it ("Wood", "Stone").</param>
        public static bool KnowsMaterial(Player p, string itemPrefab)
        {
            if (p == null || ObjectDB.instance == null) return false;
            var item = ObjectDB.instance.GetItemPrefab(itemPrefab);
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            // Materials are keyed by the item's shared m_name, so a prefab name is resolved to its
            // ItemDrop first.
            return drop != null && Materials(p).Contains(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Puts one piece into the player's known recipes.
        /// </summary>
        /// <returns>True when the piece was added; false when the piece or the player is missing or
        /// the piece is already known.</returns>
        public static bool Learn(Player p, string piecePrefab)
        {
            if (p == null || ZNetScene.instance == null) return false;
            var pieceObj = ZNetScene.instance.GetPrefab(piecePrefab);
            var piece = pieceObj != null ? pieceObj.GetComponent<Piece>() : null;
            // A missing prefab, a prefab without a Piece, and an already known piece all return
            // false with nothing shown.
            if (piece == null || KnowsPiece(p, piece)) return false;

            try
            {
                // A lookup that finds nothing leaves the field null, so the lookup is tried again
                // on every call.
                if (_addKnownPiece == null)
                    _addKnownPiece = AccessTools.Method(typeof(Player), "AddKnownPiece", new[] { typeof(Piece) });
                if (_addKnownPiece != null)
                {
                    _addKnownPiece.Invoke(p, new object[] { piece });
                    // The game's own method is preferred; the return value is the set's state
                    // afterwards, so a call that adds nothing reports false.
                    return KnowsPiece(p, piece);
                }
            }
            catch (System.Exception ex)
            {
                ModLog.Warn($"PieceLearning: Player.AddKnownPiece failed ({ex.GetType().Name}: {ex.Message}), using the popup directly");
            }

            // Fallback when the method is missing or throws: the set is changed directly and the
            // unlock popup is queued here, so the player still sees it.
            Recipes(p).Add(piece.m_name);
            if (MessageHud.instance != null)
                MessageHud.instance.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
            return true;
        }

        // Resolved once, on first use
        private static MethodInfo _addKnownPiece;
    }
}
