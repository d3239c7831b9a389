using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;
using Xunit;

namespace FenriRo.Tests.Ui
{
    /// <summary>Reads and clicks a UI tree as a player sees it.</summary>
    internal static class UiTree
    {
        /// <summary>The element and everything under it, depth first.</summary>
        internal static IEnumerable<VisualElement> All(VisualElement root) => new[] { root }.Concat(root.Children().SelectMany(All));

        /// <summary>The texts under root, in tree order.</summary>
        internal static List<string> Texts(VisualElement root) => All(root).Select(UiDevice.TextOf).Where(t => t != null).ToList();

        internal static VisualElement Find(VisualElement root, string text) => All(root).FirstOrDefault(e => UiDevice.TextOf(e) == text);

        internal static void Click(VisualElement root, string text)
        {
            VisualElement target = Find(root, text);
            Assert.True(target != null, "nothing reads '" + text + "'");
            Assert.True(UiDevice.Click(target));
        }
    }
}
