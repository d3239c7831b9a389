using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    // One card for ItemGridView: the slot's icon on top, a title and a dim subtitle below.
    // The card only displays the strings. A null or empty Subtitle leaves the line empty rather
    // than hiding it, so every card in a view stays the same height whichever ones have the text.
    internal sealed class ItemCard
    {
        internal Sprite Icon; // null draws the bare slot
        /// <summary>
        /// Both strings default to empty, and Cell also maps null to "", so the labels never
        /// receive null.
        /// </summary>
        internal string Subtitle = "";
        internal string Title = "";
    }

    // A wrapping card grid, four cards to the row: each card takes a quarter of the available width.
    // Pure presentation, no mod knowledge, so every mod's item grid looks the same.
    internal static class ItemGridView
    {
        internal const int PerRow = 4;
        private const float Gap = 8f;

        internal static VisualElement Build(IList<ItemCard> cards)
        {
            VisualElement grid = new VisualElement { name = "fensaro-item-grid" };
            grid.style.flexDirection = FlexDirection.Row;
            // Each cell is 25% wide and does not shrink, so a fifth card wraps onto a new row.
            grid.style.flexWrap = Wrap.Wrap;
            grid.style.flexShrink = 0f;
            int shown = 0;
            // A null list yields an empty grid.
            if (cards != null)
                foreach (ItemCard card in cards)
                {
                    grid.Add(Cell(card));
                    shown++;
                }
            UiLog.Verbose("ItemGridView: " + shown + " card(s), " + PerRow + " per row");
            return grid;
        }

        private static VisualElement Cell(ItemCard card)
        {
            VisualElement cell = new VisualElement
            {
                name = "fensaro-item-card",
                style =
                {
                    width = Length.Percent(25f), flexShrink = 0f,
                    paddingLeft = 4f, paddingRight = 4f, paddingTop = 4f, paddingBottom = 8f,
                    alignItems = Align.Stretch
                }
            };
            // The icon frame keeps itself square: after each layout its height follows its width.
            VisualElement frame = new VisualElement { name = "fensaro-item-icon-frame", pickingMode = PickingMode.Ignore };
            frame.style.backgroundColor = UiKit.PanelLight;
            UiKit.Borders(frame, 1f, UiKit.Border);
            UiKit.Radius(frame, 4f);
            frame.RegisterCallback<GeometryChangedEvent>(e =>
            {
                float w = e.newRect.width;
                // Setting the height raises another geometry change. The 0.5 px tolerance ends
                // that loop once height matches width, and the zero width seen before layout is
                // ignored.
                if (w > 0f && Mathf.Abs(frame.resolvedStyle.height - w) > 0.5f)
                    frame.style.height = w;
            });
            // The icon fills the frame less an even margin all around.
            VisualElement icon = new VisualElement { name = "fensaro-item-icon", pickingMode = PickingMode.Ignore };
            icon.style.flexGrow = 1f;
            icon.style.marginLeft = 6f;
            icon.style.marginRight = 6f;
            icon.style.marginTop = 6f;
            icon.style.marginBottom = 6f;
            // The whole sprite is shown inside the framed box.
            icon.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            if (card.Icon != null)
                icon.style.backgroundImage = new StyleBackground(card.Icon);
            frame.Add(icon);
            cell.Add(frame);

            Label title = UiKit.TextLabel(card.Title ?? "", TextRole.Name);
            title.style.unityTextAlign = TextAnchor.UpperCenter;
            // Long titles wrap onto more lines instead of being clipped.
            title.style.whiteSpace = WhiteSpace.Normal;
            title.style.marginTop = 4f;
            cell.Add(title);

            Label sub = UiKit.TextLabel(card.Subtitle ?? "", TextRole.SmallNote);
            sub.style.unityTextAlign = TextAnchor.UpperCenter;
            sub.style.whiteSpace = WhiteSpace.Normal;
            cell.Add(sub);
            return cell;
        }
    }
}
