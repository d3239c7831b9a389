using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FenriRo.Features.Items.Infrastructure;
using FenriRo.Features.Items.Domain;
using FenriRo.Integrations.Jotunn;
using FenriRo.Core;
using FenriRo.Common;

namespace FenriRo.Features.Items.Contracts
{
    /// <summary>
    /// The KY-Items prefab registry: VelveMex prefabs and items, from
    /// every plugin that brings one, in one list.
    ///
    /// A mod contributes its prefabs with <see cref="Contribute"/>. A
    /// contribution is accepted on the explicit VelveMex rule - the mod GUID
    /// carries the 'com.velvemex.' prefix (KyItems.IsUserGuid) and the id is
    /// '&lt;modid&gt;:&lt;item&gt;' in the mod's own namespace. Besides the
    /// contributions, the list holds legacy registrations, what the game
    /// side's legacy scan finds, and the pieces of the KY-Items build category.
    /// </summary>
    public static class KyItems
    {
        public const string CategoryName = "KY-Items";

        // what the registry remembers - kept OUTSIDE the feature, so the
        // records survive the feature stopping and starting again.
        private static readonly KyItemsModel Model = new KyItemsModel();
        private static readonly ContributionBook Book = new ContributionBook();
        /// <summary>
        /// Withdraw and FindById search this list; Model alone cannot tell a contribution from
        /// other sources.
        /// </summary>
        private static readonly List<KyEntry> Contributed = new List<KyEntry>();

        // entries handed in through the legacy Register.
        private static readonly List<KyEntry> Explicit = new List<KyEntry>();

        /// <summary>
        /// The game-side half - Jotunn by default, the test fake when a test
        /// swaps it in.
        /// </summary>
        internal static IKyGameSide Game = new JotunnItems();

        private static bool _hooked;

        /// <summary>true after the first complete build</summary>
        public static bool Ready { get; private set; }

        /// <summary>raised after the registry has been built for the first time with entries, and again when the set it yields changes</summary>
        public static event Action Changed;

        /// <summary>Every entry the registry holds.</summary>
        public static IReadOnlyList<KyEntry> All
        {
            get { return Model.All; }
        }

        public static KyEntry Find(string prefab)
        {
            return Model.Find(prefab);
        }

        /// <summary>By the contribution id, e.g. "ktent:ky_tent".</summary>
        public static KyEntry FindById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return Contributed.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<KyEntry> ByMod(string modGuid)
        {
            return Model.ByMod(modGuid);
        }

        public static bool IsUserGuid(string guid)
        {
            return KyItemRules.IsUserGuid(guid);
        }

        /// <summary>
        /// Hand a prefab to the registry. Accepted when the mod GUID belongs to
        /// VelveMex (com.velvemex.*), the id stays in the mod's own namespace and
        /// neither the id nor the prefab is taken yet. With RegisterInGame the
        /// game side registers the prefab too, and its refusal refuses the
        /// contribution. OnRegistered is called once the contribution is in.
        /// </summary>
        public static KyResult Contribute(KyContribution c)
        {
            // Every refusal goes through Refuse, so it is logged as a warning and also returned as
            // a reason.
            if (c == null)
            {
                return Refuse("", "no contribution");
            }
            if (c.Prefab == null)
            {
                return Refuse(c.Id, ContributionBook.NoPrefab);
            }
            // the owner must be a VelveMex mod, and the id exactly
            // '<modid>:<item>' in the mod's own lowercase namespace.
            var id = KyItemRules.ValidateId(c.Id, c.ModGuid);
            if (!id.IsSuccess)
            {
                return Refuse(c.Id, id.Reason);
            }
            string lowered = id.Value;
            // the id and the prefab are claimed first, so a second contribution
            // of either is turned away.
            var added = Book.Add(new ContributionRecord(lowered, c.ModGuid, c.Prefab.name));
            if (!added.IsSuccess)
            {
                return Refuse(lowered, added.Reason);
            }
            if (c.RegisterInGame)
            {
                KyResult hooked = Game.Register(c, lowered);
                if (!hooked.Accepted)
                {
                    // Rolls back the claim, so the refused id and prefab can be contributed again
                    // later.
                    Book.Remove(lowered); // a prefab the game refused is not contributed after all
                    return Refuse(lowered, "the game side refused it: " + hooked.Reason);
                }
            }
            KyEntry entry = Make(c.Prefab, c.ModGuid, c.ModGuid, c.Kind, c.Tags, "Contribute");
            entry.Id = lowered;
            if (!string.IsNullOrEmpty(c.DisplayName))
            {
                entry.NameToken = c.DisplayName;
            }
            Contributed.Add(entry);
            // The model may already hold this prefab from a legacy source; the contribution is
            // still accepted and recorded, but the model keeps the first entry.
            bool added2 = Model.Add(entry);
            ModLog.Verbose("KyItems: contribution '" + lowered + "' (" + c.Kind + " '" + c.Prefab.name
                + "') from " + c.ModGuid + (c.RegisterInGame ? ", added to the game" : "") + (added2 ? "" : " (prefab already listed by a legacy source)"));
            // The callback runs after the registry is updated, so a throwing callback cannot undo
            // the contribution.
            try
            {
                if (c.OnRegistered != null)
                {
                    c.OnRegistered(c.Prefab);
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("KyItems: the OnRegistered callback of '" + lowered + "' threw: " + ex);
            }
            // Before the first build, no Changed event is raised; the first Refresh announces
            // everything at once.
            if (Ready)
            {
                RaiseChanged();
            }
            return KyResult.Ok(lowered, added2 ? "" : "listed already");
        }

        /// <summary>Take a contribution back out by its id. Returns true when the id is no longer found.</summary>
        public static bool Withdraw(string id)
        {
            KyEntry entry = FindById(id);
            // Book.Remove runs even when no entry is found, so a claim without an entry is still
            // cleared.
            Book.Remove(id);
            if (entry != null)
            {
                Contributed.Remove(entry);
                // a prefab a LEGACY source already listed is not taken back out
                // of KY-Items - the contribution only withdraws what it brought.
                KyItemsModel next = new KyItemsModel();
                foreach (KyEntry e in Model.All)
                {
                    if (!ReferenceEquals(e, entry))
                    {
                        next.Add(e);
                    }
                }
                Model.ReplaceWith(next);
                ModLog.Verbose("KyItems: contribution '" + id + "' withdrawn");
                if (Ready)
                {
                    RaiseChanged();
                }
            }
            // Also true for an id that was never contributed.
            return FindById(id) == null && !Book.Contains(id);
        }

        /// <summary>
        /// The LEGACY bare register: hand a prefab in without an id. A null
        /// prefab, an empty modGuid and a prefab already registered this way
        /// answer false without registering anything. The modGuid is stored as
        /// given, without the VelveMex ownership check. Prefer Contribute.
        /// </summary>
        public static bool Register(GameObject prefab, string modGuid, KyKind kind, params string[] tags)
        {
            // a missing prefab, a missing mod guid and a duplicate prefab all
            // get the same answer and the same log line.
            bool malformed = prefab == null || string.IsNullOrEmpty(modGuid)
                || Explicit.Any(e => string.Equals(e.Prefab, prefab.name, StringComparison.OrdinalIgnoreCase));
            bool ok = !malformed;
            if (malformed)
            {
                ModLog.Verbose("KyItems: Register refused (" + (prefab == null ? "no prefab" : prefab.name) + ", mod '" + modGuid + "')");
                return ok;
            }
            KyEntry entry = Make(prefab, modGuid, modGuid, kind, tags, "Register");
            Explicit.Add(entry);
            ok = Model.Add(entry);
            ModLog.Verbose("KyItems: '" + prefab.name + "' registered by " + modGuid
                + " (legacy Register)" + (ok ? "" : " (already found by another source)"));
            if (ok && Ready)
            {
                RaiseChanged();
            }
            return ok;
        }

        /// <summary>the game's KY-Items build category once the game side has it; null otherwise</summary>
        public static Piece.PieceCategory? Category
        {
            get { return Game.Category; }
        }

        internal static bool Init()
        {
            // hooked once; a failed hook is tried again on the next call
            if (_hooked)
            {
                // Once a hook has succeeded, later calls do nothing and answer true.
                return _hooked;
            }
            // Refresh is handed to the game side as the callback it calls whenever the registry
            // should be rebuilt.
            _hooked = Game.Hook(Refresh);
            ModLog.Verbose("KyItems: game side " + Game.GetType().Name + (_hooked ? " hooked" : " NOT hooked"));
            return _hooked;
        }

        // Rebuild the registry: contributions and legacy registrations first,
        // so they win over what the legacy scan and the build category find.
        internal static void Refresh(string why)
        {
            KyItemsModel next = new KyItemsModel();
            foreach (KyEntry e in Contributed)
            {
                next.Add(e);
            }
            foreach (KyEntry e in Explicit)
            {
                next.Add(e);
            }
            int legacy = 0;
            int inCategory = 0;
            foreach (KyFound found in Game.LegacyScan())
            {
                // Scan results from GUIDs outside the VelveMex prefix are dropped; Add refuses
                // prefabs already listed, so contributions win.
                if (found.Prefab != null && KyItemsModel.IsUserGuid(found.ModGuid)
                    && next.Add(Make(found.Prefab, found.ModGuid, found.ModName, found.Kind, null, "Jotunn")))
                {
                    legacy++;
                }
            }
            // the pieces of the KY-Items build category that no source listed yet.
            Piece.PieceCategory? category = Category;
            if (category.HasValue)
            {
                foreach (GameObject piece in Game.PiecesIn(category.Value))
                {
                    // Category pieces get an empty GUID, so ByMod never returns them.
                    if (next.Add(Make(piece, "", "build category " + CategoryName, KyKind.Piece, null, "category")))
                    {
                        inCategory++;
                    }
                }
            }
            // A change means a change in the prefab name set only; new entries under the same
            // names raise no event.
            bool changed = Model.ReplaceWith(next);
            bool first = !Ready;
            Ready = true;
            ModLog.Verbose("KyItems: " + Model.All.Count + " prefab(s) (" + Contributed.Count + " contributed, "
                + Explicit.Count + " registered, " + legacy + " legacy from the game side, " + inCategory
                + " more in the '" + CategoryName + "' category) - " + why
                + (category.HasValue ? "" : " - category not registered") + (changed ? " - changed" : ""));
            // The first build raises Changed only when it has entries; an empty first build stays
            // silent until something is added.
            if (changed || (first && Model.All.Count > 0))
            {
                RaiseChanged();
            }
        }

        private static KyResult Refuse(string id, string reason)
        {
            ModLog.Warn("KyItems: contribution '" + id + "' rejected - " + reason);
            return KyResult.Rejected(id, reason);
        }

        private static KyEntry Make(GameObject go, string guid, string modName, KyKind kind, string[] tags, string source)
        {
            string name = go.name;
            Sprite icon = null;
            // a prefab whose item or piece data cannot be read keeps its
            // prefab name and no icon, without aborting the other prefabs.
            try
            {
                ItemDrop drop = go.GetComponent<ItemDrop>();
                Piece piece = go.GetComponent<Piece>();
                if (drop != null)
                {
                    // Reading these fields can throw when the item data is null; the catch below
                    // handles that.
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    name = shared.m_name;
                    icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                }
                else if (piece != null)
                {
                    name = piece.m_name;
                    icon = piece.m_icon;
                }
            }
            catch (NullReferenceException e)
            {
                ModLog.Verbose("KyItems: name / icon of '" + go.name + "' could not be read: " + e.Message);
            }
            ModLog.Verbose("KyItems: '" + go.name + "' (" + kind + ") from " + modName + " via " + source);
            return new KyEntry
            {
                Prefab = go.name, PrefabObject = go, ModGuid = guid ?? "", ModName = modName ?? "",
                Kind = kind, NameToken = name, Icon = icon, Tags = tags ?? new string[0], Source = source
            };
        }

        private static void RaiseChanged()
        {
            ModLog.Verbose("KyItems: Changed (" + Model.All.Count + " prefab(s))");
            // One throwing handler is logged; handlers after it in the invocation list are skipped
            // for this raise.
            try
            {
                if (Changed != null)
                {
                    Changed();
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("KyItems: a Changed handler threw: " + ex);
            }
        }
    }
}
