/*
 * Describes one listed prefab for the items view. Icon and DisplayName are computed on every read.
 * The icon is taken live from the prefab's ItemDrop, Piece or pickable drop when PrefabObject is
 * set, and falls back to the sprite stored at creation. The name is localized only when a
 * Localization instance exists. KyItems.Make also uses DepositIcon for prefabs that have neither
 * an ItemDrop nor a Piece.
 */
using System.Collections.Generic;
using FenriRo.Common;
using FenriRo.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FenriRo.Features.Items.Contracts;

public sealed class KyEntry
{
    public string Prefab;
    public GameObject PrefabObject;
    public string Id = "";
    public string ModGuid = "";
    public string ModName = "";
    public KyKind Kind;
    public string NameToken = "";
    private Sprite _icon;

    public IReadOnlyList<string> Tags = System.Array.Empty<string>();

    public string Source = "";

    public Sprite Icon
    {
        get
        {
            var live = LiveIcon();
            // A null live icon (no prefab object, or a component without an icon) falls back to
            // the sprite captured when the entry was made.
            return live != null ? live : _icon;
        }
        set => _icon = value;
    }

    public string DisplayName
    {
        get
        {
            // An empty NameToken falls back to the prefab name, which is then passed to Localize
            // unchanged.
            var token = string.IsNullOrEmpty(NameToken) ? Prefab : NameToken;
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }
    }

    private Sprite LiveIcon()
    {
        if (CoreLog.On) ModLog.Verbose("KyEntry.LiveIcon()");

        // The check order matters: ItemDrop wins over Piece, and only a prefab with neither is
        // treated as a deposit.
        if (PrefabObject == (GameObject)null)
        {
            if (CoreLog.On) ModLog.Verbose("KyEntry.LiveIcon: returns null (line 48)");
            return null;
        }

        var itemDrop = PrefabObject.GetComponent<ItemDrop>();
        if ((Object)itemDrop != (Object)null)
        {
            var icons = itemDrop.m_itemData.m_shared.m_icons;
            // Only the first of the item's icons is used, and a null or empty array gives null.
            var icon = icons != null && icons.Length > 0 ? icons[0] : null;
            if (CoreLog.On) ModLog.Verbose($"KyEntry.LiveIcon: returns {CoreLog.Shown(icon)} (line 53)");
            return icon;
        }

        var piece = PrefabObject.GetComponent<Piece>();
        if ((Object)piece != (Object)null)
        {
            Sprite pieceIcon = piece.m_icon;
            if (CoreLog.On) ModLog.Verbose($"KyEntry.LiveIcon: returns {CoreLog.Shown(pieceIcon)} (line 56)");
            return pieceIcon;
        }

        Sprite depositIcon = DepositIcon(PrefabObject);
        if (CoreLog.On) ModLog.Verbose($"KyEntry.LiveIcon: returns {CoreLog.Shown(depositIcon)} (line 57)");
        return depositIcon;
    }

    internal static Sprite DepositIcon(GameObject go)
    {
        if (CoreLog.Due("KyEntry.DepositIcon")) ModLog.Every("KyEntry.DepositIcon", 2, $"KyEntry.DepositIcon(go={CoreLog.Shown(go)})");
        // Each link in the chain (the object, its Pickable, the pickable's item prefab, that
        // prefab's ItemDrop, the icon array) may be missing, and any gap yields null instead of
        // throwing.
        var pickable = (Object)go != (Object)null ? go.GetComponent<Pickable>() : null;
        var drop = (Object)pickable != (Object)null && pickable.m_itemPrefab != (Object)null
            ? pickable.m_itemPrefab.GetComponent<ItemDrop>()
            : null;
        var icons = (Object)drop != (Object)null ? drop.m_itemData.m_shared.m_icons : null;
        var icon = icons != null && icons.Length > 0 ? icons[0] : null;
        if (CoreLog.Due("KyEntry.DepositIcon:67")) ModLog.Every("KyEntry.DepositIcon:67", 2, $"KyEntry.DepositIcon: returns {CoreLog.Shown(icon)} (line 67)");
        return icon;
    }
}
