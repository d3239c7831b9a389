/*
 * Keeps the registry of listed prefabs, which come from three sources: validated contributions,
 * legacy Register calls, and pieces found in the game's KY-Items build category. Contribute runs
 * Vet, then records the id in the ContributionBook, then optionally registers the prefab with the
 * game side, undoing the book entry if the game refuses. Only after all of that is the entry added
 * to Contributed and the model. Init hooks Refresh into the game side. Refresh rebuilds the model
 * from Contributed, Explicit and the category pieces, sets Ready and may raise Changed. Changed is
 * raised only once Ready is true, so earlier additions surface at the first Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Items.Domain;
using FenriRo.Features.Items.Infrastructure;
using FenriRo.Integrations.Valheim;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FenriRo.Features.Items.Contracts;

public static class KyItems
{
    public const string CategoryName = "KY-Items";

    public static bool Ready { get; private set; }

    /// <summary>
    /// All reflects the model as last rebuilt or edited; Find looks up prefabs through the model,
    /// while FindById searches only Contributed.
    /// </summary>
    public static IReadOnlyList<KyEntry> All => Model.All;

    /// <summary>
    /// Handlers are invoked through RaiseChanged, which logs and swallows their exceptions so a
    /// failing handler cannot break a contribution or a refresh.
    /// </summary>
    public static event Action Changed;

    private static readonly KyItemsModel Model = new();

    private static readonly ContributionBook Book = new();
    private static readonly List<KyEntry> Contributed = new();
    private static readonly List<KyEntry> Explicit = new();
    /// <summary>
    /// Set once Game.Hook succeeds; a failed hook leaves it false, so a later Init tries again.
    /// </summary>
    private static bool _hooked;

    /// <summary>
    /// Internal and assignable, so the game side can be replaced; Category, Register, Hook and
    /// PiecesIn all go through it.
    /// </summary>
    internal static IKyGameSide Game = new ValheimItems();

    public static Piece.PieceCategory? Category => Game.Category;

    public static KyEntry Find(string prefab)
    {
        ModLog.Every("KyItems.Find:62", 2, "KyItems.Find returns");
        return Model.Find(prefab);
    }

    public static KyEntry FindById(string id)
    {
        if (CoreLog.On) ModLog.Verbose($"KyItems.FindById(id={CoreLog.Shown(id)})");
        if (string.IsNullOrEmpty(id))
        {
            if (CoreLog.On) ModLog.Verbose("KyItems.FindById: returns null (line 50)");
            return null;
        }

        // Ids are matched ignoring case, so "Mod:Sword" finds an entry stored as "mod:sword".
        return Contributed.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static IEnumerable<KyEntry> ByMod(string modGuid)
    {
        ModLog.Every("KyItems.ByMod:89", 2, "KyItems.ByMod returns");
        return Model.ByMod(modGuid);
    }

    public static bool IsUserGuid(string guid)
    {
        ModLog.Every("KyItems.IsUserGuid:97", 2, "KyItems.IsUserGuid returns");
        return KyItemRules.IsUserGuid(guid);
    }

    public static KyResult Contribute(KyContribution c)
    {
        // Admit returns null on success; a non-null result is the refusal handed back to the
        // caller, and nothing is then added to the lists.
        if (!(Admit(c, out var id) is { } refused))
        {
            // The owning GUID serves as both the GUID and the mod name.
            var entry = Make(c.Prefab, c.ModGuid, c.ModGuid, c.Kind, c.Tags, "Contribute");
            entry.Id = id;
            if (!string.IsNullOrEmpty(c.DisplayName)) entry.NameToken = c.DisplayName;
            Contributed.Add(entry);
            // Model.Add returns false when the prefab is already listed; the contribution is still
            // kept in Contributed and accepted, with the reason "listed already".
            var listed = Model.Add(entry);
            ModLog.Verbose($"KyItems: contribution '{id}' ({c.Kind} '{c.Prefab.name}') " +
                           "from " + c.ModGuid + (c.RegisterInGame ? ", added to the game" : "") +
                           (listed ? "" : " (prefab already listed by a legacy source)"));
            // The callback runs after the entry is listed; an exception from it is logged and does
            // not undo the contribution.
            try
            {
                c.OnRegistered?.Invoke(c.Prefab);
            }
            catch (Exception ex)
            {
                ModLog.Warn($"KyItems: the OnRegistered callback of '{id}' threw: {ex}");
            }

            if (Ready) RaiseChanged();
            var accepted = KyResult.Ok(id, listed ? "" : "listed already");
            if (CoreLog.On) ModLog.Verbose($"KyItems.Contribute: returns {CoreLog.Shown(accepted)} (line 89)");
            return accepted;
        }

        if (CoreLog.On) ModLog.Verbose($"KyItems.Contribute: returns {CoreLog.Shown(refused)} (line 68)");
        return refused;
    }

    private static KyResult Admit(KyContribution c, out string id)
    {
        // Vetting comes first so the book never records an invalid id; a refusal from the book is
        // passed on with its own reason before the game side is touched.
        if (Vet(c, out id) is { } refusedVet)
        {
            if (CoreLog.On) ModLog.Verbose($"KyItems.Admit: returns {CoreLog.Shown(refusedVet)} (vetting)");
            return refusedVet;
        }

        var recorded = Book.Add(new ContributionRecord(id, c.ModGuid, c.Prefab.name));
        if (!recorded.IsSuccess)
        {
            var refusedBook = Refuse(id, recorded.Reason);
            if (CoreLog.On) ModLog.Verbose($"KyItems.Contribute: returns {CoreLog.Shown(refusedBook)} (line 74)");
            return refusedBook;
        }

        // RegisterGame returns null when RegisterInGame is false or when the game side accepts the
        // prefab.
        var registered = RegisterGame(c, id);
        if (CoreLog.On) ModLog.Verbose($"KyItems.Admit: '{id}' result {CoreLog.Shown(registered)}");
        return registered;
    }

    private static KyResult Vet(KyContribution c, out string id)
    {
        // id starts as the raw c.Id so that refusals name what the caller sent; on success it
        // becomes the trimmed, lowercase form from ValidateId.
        id = c == null ? "" : c.Id;
        KyResult refused = null;
        if (c == null) refused = Refuse("", "no contribution");
        else if (c.Prefab == null) refused = Refuse(c.Id, "no prefab");
        else
        {
            var vid = KyItemRules.ValidateId(c.Id, c.ModGuid);
            if (vid.IsSuccess) id = vid.Value;
            else refused = Refuse(c.Id, vid.Reason);
        }
        if (CoreLog.On) ModLog.Verbose($"KyItems.Vet: id '{id}' result {CoreLog.Shown(refused)}");
        return refused;
    }

    private static KyResult RegisterGame(KyContribution c, string id)
    {
        KyResult refused = null;
        if (c.RegisterInGame)
        {
            var registered = Game.Register(c, id);
            if (!registered.Accepted)
            {
                // Undoing the book entry made in Admit lets the same id be contributed again.
                Book.Remove(id);
                refused = Refuse(id, "the game side refused it: " + registered.Reason);
            }
        }

        if (CoreLog.On) ModLog.Verbose($"KyItems.RegisterGame('{id}'): result {CoreLog.Shown(refused)}");
        return refused;
    }

    public static bool Withdraw(string id)
    {
        var entry = FindById(id);
        // The book entry is removed even when no contributed entry matches, so the id is released
        // either way.
        Book.Remove(id);
        if (entry != null)
        {
            Contributed.Remove(entry);
            // The model is rebuilt without that one entry, matched by reference, and every other
            // listed entry is copied over.
            var fresh = new KyItemsModel();
            foreach (var legacy in Model.All) if (!ReferenceEquals(legacy, entry)) fresh.Add(legacy);
            Model.ReplaceWith(fresh);
            ModLog.Verbose($"KyItems: contribution '{id}' withdrawn");
            if (Ready) RaiseChanged();
        }

        // Reports true when, after removal, neither Contributed nor the book holds the id.
        var gone = FindById(id) == null && !Book.Contains(id);
        if (CoreLog.On) ModLog.Verbose($"KyItems.Withdraw: returns {CoreLog.Shown(gone)} (line 106)");
        return gone;
    }

    public static bool Register(GameObject prefab, string modGuid, KyKind kind, params string[] tags)
    {
        // Legacy path: it refuses a null prefab, an empty GUID, or a prefab name already
        // registered this way (ignoring case), and it does no id validation or book entry.
        var duplicate = prefab == (GameObject)null || string.IsNullOrEmpty(modGuid) ||
                        Explicit.Any(e => string.Equals(e.Prefab, prefab.name, StringComparison.OrdinalIgnoreCase));
        var added = !duplicate;
        if (duplicate)
        {
            ModLog.Verbose($"KyItems: Register refused ({(prefab == (GameObject)null ? "no prefab" : prefab.name)}, mod '{modGuid}')");
        }
        else
        {
            var entry = Make(prefab, modGuid, modGuid, kind, tags, "Register");
            Explicit.Add(entry);
            // added is overwritten here, so a prefab already listed by another source returns
            // false even though it stays in Explicit.
            added = Model.Add(entry);
            ModLog.Verbose($"KyItems: '{prefab.name}' registered by {modGuid} (legacy Register)" +
                           (added ? "" : " (already found by another source)"));
            if (added && Ready) RaiseChanged();
        }

        if (CoreLog.On) ModLog.Verbose($"KyItems.Register: returns {CoreLog.Shown(added)} (line 126)");
        return added;
    }

    internal static bool Init()
    {
        if (_hooked)
        {
            if (CoreLog.Due("KyItems.Init:135")) ModLog.Every("KyItems.Init:135", 2, $"KyItems.Init: returns {CoreLog.Shown(_hooked)} (line 135)");
            return _hooked;
        }

        // Refresh is handed to the game side, which calls it with a reason string.
        _hooked = Game.Hook(Refresh);
        ModLog.Verbose($"KyItems: game side {Game.GetType().Name}{(_hooked ? " hooked" : " NOT hooked")}");
        return _hooked;
    }

    internal static void Refresh(string why)
    {
        // The add order sets priority: contributions first, then legacy registrations, then
        // category pieces. A duplicate prefab from a later source is dropped when seen.Add returns
        // false, and only pieces that are actually added count toward fromCategory.
        var seen = new KyItemsModel();
        foreach (var e in Contributed) seen.Add(e);
        foreach (var e in Explicit) seen.Add(e);
        var fromCategory = 0;
        // If the category is not registered, only the two explicit lists are listed.
        var category = Category;
        if (category.HasValue)
            foreach (var go in Game.PiecesIn(category.Value))
                if (seen.Add(Make(go, "", "build category KY-Items", KyKind.Piece, null, "category"))) fromCategory++;

        var changed = Model.ReplaceWith(seen);
        var firstReady = !Ready;
        Ready = true;
        ModLog.Verbose($"KyItems: {Model.All.Count} prefab(s) ({Contributed.Count} contributed, {Explicit.Count} registered, {fromCategory} more in the 'KY-Items' category) - " + why +
                       (category.HasValue ? "" : " - category not registered") + (changed ? " - changed" : ""));
        // Every refresh looks at the prefabs: a contribution made once Ready is already in the
        // model, so ReplaceWith reports no change for it.
        ItemLookGuard.Check(Model.All);
        // Since && binds tighter than ||, Changed is raised on any change, or on the first refresh
        // when the model is non-empty, so the first Ready signal is not lost when ReplaceWith
        // finds nothing new.
        if (changed || firstReady && Model.All.Count > 0)
        {
            RaiseChanged();
        }
    }

    private static KyResult Refuse(string id, string reason)
    {
        ModLog.Warn($"KyItems: contribution '{id}' rejected - " + reason);
        return KyResult.Rejected(id, reason);
    }

    private static KyEntry Make(GameObject go, string guid, string modName, KyKind kind, string[] tags, string source)
    {
        // name starts as the GameObject name and is replaced by the item or piece name token when
        // those components exist; DisplayName later localizes it.
        var name = go.name;
        Sprite icon = null;
        try
        {
            var drop = go.GetComponent<ItemDrop>();
            var piece = go.GetComponent<Piece>();
            if (drop != null)
            {
                var shared = drop.m_itemData.m_shared;
                name = shared.m_name;
                icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            }
            else if (piece != null)
            {
                name = piece.m_name;
                icon = piece.m_icon;
            }
            else
            {
                icon = KyEntry.DepositIcon(go);
            }
        }
        catch (NullReferenceException e)
        {
            ModLog.Verbose($"KyItems: name / icon of '{go.name}' could not be read: {e.Message}");
        }

        ModLog.Verbose($"KyItems: '{go.name}' ({kind}) from {modName} via {source}");
        // A null GUID, mod name or tag array becomes an empty value.
        return new KyEntry
        {
            Prefab = go.name, PrefabObject = go,
            ModGuid = guid ?? "", ModName = modName ?? "",
            Kind = kind, NameToken = name, Icon = icon,
            Tags = tags ?? Array.Empty<string>(), Source = source
        };
    }

    private static void RaiseChanged()
    {
        ModLog.Verbose($"KyItems: Changed ({Model.All.Count} prefab(s))");
        try
        {
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            ModLog.Warn($"KyItems: a Changed handler threw: {e}");
        }
    }
}
