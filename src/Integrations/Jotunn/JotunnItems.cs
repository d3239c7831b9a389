/*
 * Connects the mod's item and piece contributions to Jotunn's managers and to the hammer's build
 * table. A caller hooks a refresh callback onto Jotunn's item and piece registration events. It
 * can scan Jotunn's registry for prefabs of any mod. It registers each contribution either as a
 * custom item or as a hammer piece in the KY-Items category, which it can later read back and
 * list. Each member catches the failures it expects, logs them, and answers with false, null, an
 * empty list or a rejected result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Common;
using FenriRo.Features.Items.Contracts;
using UnityEngine;

namespace FenriRo.Integrations.Jotunn
{
    /// <summary>
    /// Jotunn's hands: the two registries (items, pieces), the "KY-Items" build
    /// category in the hammer, and the hammer's piece table.
    /// </summary>
    internal sealed class JotunnItems : IKyGameSide
    {
        public bool Hook(Action<string> refresh)
        {
            // A null callback subscribes nothing and reports false, just like a failed hook.
            if (refresh == null) return false;
            try
            {
                // The handlers are never removed, so calling Hook twice subscribes twice and
                // refresh then runs twice per event.
                global::Jotunn.Managers.ItemManager.OnItemsRegistered += () => refresh("Jotunn registered the items");
                global::Jotunn.Managers.PieceManager.OnPiecesRegistered += () => refresh("Jotunn registered the pieces");
                ModLog.Verbose("JotunnItems: waiting for Jotunn's OnItemsRegistered / OnPiecesRegistered");
                return true;
            }
            catch (TypeLoadException tle)
            {
                // TypeLoadException means the Jotunn types named here could not be loaded at run
                // time.
                ModLog.Warn("JotunnItems: Jotunn's registered events are not available (" + tle.Message + ")");
                return false;                          // the poll becomes the way to notice
            }
        }

        public Piece.PieceCategory? Category
        {
            get
            {
                try
                {
                    // Any exception is logged only at verbose level and turned into null, so
                    // callers must treat null as no usable category.
                    return global::Jotunn.Managers.PieceManager.Instance.GetPieceCategory("KY-Items");
                }
                catch (Exception e)
                {
                    ModLog.Verbose("JotunnItems: the 'KY-Items' build category could not be read: " + e.Message);
                    return null;
                }
            }
        }

        public IEnumerable<KyFound> LegacyScan()
        {
            var found = new List<KyFound>();
            try
            {
                // Entries lacking a prefab or a source mod are skipped silently; if a load failure
                // interrupts the loops, whatever was gathered so far is still returned.
                foreach (var item in global::Jotunn.Utils.ModRegistry.GetItems())
                    if (item != null && item.ItemPrefab != null && item.SourceMod != null)
                        found.Add(new KyFound(item.ItemPrefab,
                            item.SourceMod.GUID, item.SourceMod.Name, KyKind.Item));
                foreach (var piece in global::Jotunn.Utils.ModRegistry.GetPieces())
                    if (piece != null && piece.PiecePrefab != null && piece.SourceMod != null)
                        found.Add(new KyFound(piece.PiecePrefab,
                            piece.SourceMod.GUID, piece.SourceMod.Name, KyKind.Piece));
            }
            catch (TypeLoadException tle)
            {
                ModLog.Warn("JotunnItems: Jotunn's ModRegistry is not available (" + tle.Message + ")");
            }
            catch (System.MissingMethodException mme)
            {
                ModLog.Warn("JotunnItems: Jotunn's ModRegistry is not available (" + mme.Message + ")");
            }
            ModLog.Verbose("JotunnItems: legacy scan found " + found.Count
                + " prefab(s) of any mod (the registry keeps the com.velvemex.* ones)");
            return found;
        }

        public IEnumerable<GameObject> PiecesIn(Piece.PieceCategory category)
        {
            try
            {
                // Each step checks the one before it, so a missing ObjectDB, Hammer prefab or
                // ItemDrop yields an empty list; the catch below covers deeper nulls such as the
                // item data.
                var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Hammer");
                var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                var table = drop == null ? null : drop.m_itemData.m_shared.m_buildPieces;
                if (table == null) return new List<GameObject>();
                // Only non-null pieces whose Piece component has exactly this category are kept;
                // ToList returns a new list rather than a lazy query over the hammer's table.
                return table.m_pieces.Where(p => p != null && p.GetComponent<Piece>() != null
                    && p.GetComponent<Piece>().m_category == category).ToList();
            }
            catch (NullReferenceException nre)
            {
                ModLog.Verbose("JotunnItems: the hammer's pieces could not be read: " + nre.Message);
                return new List<GameObject>();
            }
        }

        public KyResult Register(KyContribution c, string id)
        {
            try
            {
                if (c.Kind == KyKind.Item)
                {
                    // The amount is never below 1: a recipe amount of 0 or -3 becomes 1, and no
                    // recipe also gives 1.
                    var config = new global::Jotunn.Configs.ItemConfig { Amount = c.Recipe != null ? Math.Max(1, c.Recipe.Amount) : 1 };
                    if (c.Recipe != null)
                    {
                        config.CraftingStation = c.Recipe.CraftingStation ?? "";
                        // A station level below 1 is raised to 1; a null station name becomes an
                        // empty string.
                        config.MinStationLevel = Math.Max(1, c.Recipe.MinStationLevel);
                        config.Requirements = Requirements(c.Recipe);
                    }
                    // A false answer from AddItem is reported as Rejected rather than thrown.
                    bool added = global::Jotunn.Managers.ItemManager.Instance.AddItem(
                        new global::Jotunn.Entities.CustomItem(c.Prefab, true, config));
                    ModLog.Verbose("JotunnItems: item '" + id + "' " + (added ? "added" : "NOT added") + " to the game");
                    return added ? KyResult.Ok(id, "") : KyResult.Rejected(id, "Jotunn did not add the item (name taken?)");
                }

                // Every kind other than Item is registered as a hammer piece in "KY-Items", the
                // same name Category reads back; pieces get no amount or station level.
                var pieceConfig = new global::Jotunn.Configs.PieceConfig { PieceTable = "Hammer", Category = "KY-Items" };
                if (c.Recipe != null)
                {
                    pieceConfig.CraftingStation = c.Recipe.CraftingStation ?? "";
                    pieceConfig.Requirements = Requirements(c.Recipe);
                }
                bool madePiece = global::Jotunn.Managers.PieceManager.Instance.AddPiece(
                    new global::Jotunn.Entities.CustomPiece(c.Prefab, true, pieceConfig));
                ModLog.Verbose("JotunnItems: piece '" + id + "' " + (madePiece ? "added to the hammer, category KY-Items" : "NOT added"));
                return madePiece ? KyResult.Ok(id, "") : KyResult.Rejected(id, "Jotunn did not add the piece (name taken?)");
            }
            catch (Exception e)
            {
                // Any exception, whether from building the config or from Jotunn, is logged in
                // full and returned as Rejected with its type name and message.
                ModLog.Warn("JotunnItems: '" + id + "' could not be added to the game: " + e);
                return KyResult.Rejected(id, e.GetType().Name + ": " + e.Message);
            }
        }

        private static global::Jotunn.Configs.RequirementConfig[] Requirements(KyRecipe r)
        {
            // Null Resources counts as none; null entries and entries with an empty Item are
            // dropped, so three resources with one blank Item give two requirements, with their
            // amounts passed unchanged.
            return (r.Resources ?? new KyResource[0]).Where(x => x != null && !string.IsNullOrEmpty(x.Item))
                .Select(x => new global::Jotunn.Configs.RequirementConfig
                { Item = x.Item, Amount = x.Amount, AmountPerLevel = x.AmountPerLevel, Recover = x.Recover }).ToArray();
        }
    }
}
