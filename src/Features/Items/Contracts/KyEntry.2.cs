using System.Collections.Generic;
using UnityEngine;
using FenriRo.Features.Items.Domain;

namespace FenriRo.Features.Items.Contracts
{
    /// <summary>
    /// One registry row; it may come from a contribution, a legacy Register, the game side's legacy
    /// scan or the build category.
    /// </summary>
    public sealed class KyEntry
    {
        public string Prefab;
        public GameObject PrefabObject;

        public KyKind Kind;

        /// <summary>the contribution id; empty for entries that were not contributed</summary>
        public string Id = "";
        public string ModGuid = "";

        /// <summary>a display name, not the GUID, of the mod that provided it</summary>
        public string ModName = "";
        public string NameToken = "";

        private Sprite _icon;
        /// <summary>The prototype's own icon while it has one; otherwise the
        /// icon the entry was given.</summary>
        public Sprite Icon
        {
            get
            {
                Sprite live = LiveIcon();
                // The prefab's current icon wins over the icon stored when the entry was built, so
                // later icon changes on the prefab show up here.
                return live != null ? live : _icon;
            }
            set { _icon = value; }
        }

        // The prototype's own icon, or null when there is none (prefab gone,
        // no icon, neither item nor piece).
        private Sprite LiveIcon()
        {
            if (PrefabObject == null)
            {
                return null;
            }
            ItemDrop drop = PrefabObject.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // Only the first icon is used; an empty icon array counts as no icon.
                Sprite[] icons = drop.m_itemData.m_shared.m_icons;
                return (icons != null && icons.Length > 0) ? icons[0] : null;
            }
            Piece piece = PrefabObject.GetComponent<Piece>();
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>the translated name, for a mod that has no translation of its own</summary>
        public string DisplayName
        {
            get
            {
                // Falls back to the prefab name when there is no name token; it is returned
                // unlocalized while Localization.instance is null.
                string token = string.IsNullOrEmpty(NameToken) ? Prefab : NameToken;
                return Localization.instance != null ? Localization.instance.Localize(token) : token;
            }
        }

        /// <summary>the tags the entry was made with</summary>
        public IReadOnlyList<string> Tags = new string[0];

        /// <summary>"Contribute" / "Register" / legacy "Jotunn" / "category"</summary>
        public string Source = "";
    }
}
