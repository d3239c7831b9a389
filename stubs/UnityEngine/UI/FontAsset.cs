// Stand-in for Unity's UnityEngine.TextCore.Text.FontAsset (a plain holder, no glyphs); not the real engine.
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : ScriptableObject
    {
        /// <summary>Null until set.</summary>
        public List<FontAsset> fallbackFontAssetTable { get; set; }

        public static FontAsset CreateFontAsset(Font f) => CreateInstance<FontAsset>();
    }
}
