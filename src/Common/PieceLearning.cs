using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Making a piece known to a player through the game's own calls.
namespace FenriRo.Common
{
    /// <summary>
    /// Piece and material knowledge read straight from a player's known sets, and learning through
    /// Player's own add.
    /// </summary>
    public static class PieceLearning
    {
        // Player keeps its pools in fields named m_knownRecipes and m_knownMaterial. The game's
        // own add lives in a private Player method, so it is reached with one AccessTools lookup.
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Recipes = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> Materials = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
        /// <summary>
        /// Cached once found. A failed lookup leaves null, so it is retried on each Learn.
        /// </summary>
        private static MethodInfo _addKnownPiece;

        public static bool KnowsPiece(Player p, Piece piece)
        {
            bool on = FenriRo.Core.CoreLog.On;
            if (on) ModLog.Verbose("PieceLearning.KnowsPiece(p=" + FenriRo.Core.CoreLog.Shown(p) + ", piece=" + FenriRo.Core.CoreLog.Shown(piece) + ")");
            // Known means the piece's m_name is in the player's known recipes set.
            bool known = p != null && piece != null && Recipes(p).Contains(piece.m_name);
            if (on) ModLog.Verbose("PieceLearning.KnowsPiece: returns " + FenriRo.Core.CoreLog.Shown(known) + " (line 30)");
            return known;
        }

        public static bool KnowsMaterial(Player p, string itemPrefab)
        {
            bool on = FenriRo.Core.CoreLog.On;
            if (on) ModLog.Verbose("PieceLearning.KnowsMaterial(p=" + FenriRo.Core.CoreLog.Shown(p) + ", itemPrefab=" + FenriRo.Core.CoreLog.Shown(itemPrefab) + ")");
            if (p == null || ObjectDB.instance == null)
            {
                if (on) ModLog.Verbose("PieceLearning.KnowsMaterial: returns false (line 39)");
                return false;
            }
            // The prefab name is looked up in ObjectDB, but the test uses the item's shared
            // m_name.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemPrefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            bool known = drop != null && Materials(p).Contains(drop.m_itemData.m_shared.m_name);
            if (on) ModLog.Verbose("PieceLearning.KnowsMaterial: returns " + FenriRo.Core.CoreLog.Shown(known) + " (line 44)");
            return known;
        }

        /// <summary>
        /// Adds the piece to the know-list through the game's own call, which also queues the
        /// new-piece message. Returns false for a null player, a missing scene, or an unknown
        /// or already known piece.
        /// </summary>
        public static bool Learn(Player p, string piecePrefab)
        {
            if (p == null || ZNetScene.instance == null)
            {
                if (FenriRo.Core.CoreLog.On) ModLog.Verbose("PieceLearning.Learn: returns false (line 52)");
                return false;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(piecePrefab);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // An already known piece returns false, so the unlock message is not queued again.
            if (piece == null || KnowsPiece(p, piece))
            {
                if (FenriRo.Core.CoreLog.On) ModLog.Verbose("PieceLearning.Learn: returns false (line 59)");
                return false;
            }

            try
            {
                MethodInfo addKnown = AddKnown();
                // The result is re-read after the call, so false means the invoke did not add the
                // piece.
                if (addKnown != null) { addKnown.Invoke(p, new object[] { piece }); bool result = KnowsPiece(p, piece); if (FenriRo.Core.CoreLog.On) ModLog.Verbose("PieceLearning.Learn: returns " + FenriRo.Core.CoreLog.Shown(result) + " (line 72)"); return result; }
            }
            catch (Exception e)
            {
                ModLog.Warn("PieceLearning: Player.AddKnownPiece failed (" + e.GetType().Name + ": " + e.Message + "), using the popup directly");
            }
            // Also reached without a warning when AddKnownPiece is not found. This path always
            // returns true.
            ShowPopup(p, piece);
            if (FenriRo.Core.CoreLog.On) ModLog.Verbose("PieceLearning.Learn: returns true (line 86)");
            return true;
        }

        private static MethodInfo AddKnown()
        {
            // Every notifies listeners about this lookup at most every 2 s, and writes a line only
            // when debug is on.
            ModLog.Every("PieceLearning.AddKnown:148", 2.0, "PieceLearning.AddKnown returns");
            return _addKnownPiece ?? (_addKnownPiece = AccessTools.Method(typeof(Player), "AddKnownPiece", new Type[] { typeof(Piece) }));
        }

        // Fallback when the game's own add cannot be called: records the piece and queues
        // the game's new-piece message.
        private static void ShowPopup(Player p, Piece piece)
        {
            if (FenriRo.Core.CoreLog.On) ModLog.Verbose("PieceLearning.ShowPopup(" + piece.m_name + ")");
            // Adding a name that is already present leaves the set unchanged.
            Recipes(p).Add(piece.m_name);
            if (MessageHud.instance != null) MessageHud.instance.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
        }
    }
}
