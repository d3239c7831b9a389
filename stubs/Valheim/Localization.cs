// Stand-in for the game's localisation (Localization, Localize): a word table per language that
// replaces $tokens in texts; the words come from AddWord (no language files). Not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    /// <summary>Texts localised before, by their source text.</summary>
    public TextCache m_cache = new TextCache();
    /// <summary>UI texts and the source text they show localised (see <see cref="Localize"/>).</summary>
    private readonly Dictionary<TMP_Text, string> m_textsToLocalize = new Dictionary<TMP_Text, string>();

    /// <summary>The languages the game knows.</summary>
    public List<string> m_languages = new List<string> { "English" };

    /// <summary>Made, with English set up, on first use.</summary>
    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    public class TextCache
    {
        private readonly Dictionary<string, string> m_entries = new Dictionary<string, string>();

        public bool TryGet(string key, out string value) => m_entries.TryGetValue(key, out value);
        public void Put(string key, string value) => m_entries[key] = value;
        public void EvictAll() => m_entries.Clear();
    }

    /// <summary>Starts the language with an empty word table; false for a language the game does not know.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        if (!m_languages.Contains(language))
        {
            return false;
        }
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        return true;
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Sets the text of a $key (the key is written without the $).</summary>
    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
        m_cache.EvictAll();
    }

    /// <summary>Replaces each $word (letters, digits, '_') by its text; a missing word shows as [word].</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (m_cache.TryGet(text, out string done))
        {
            return done;
        }
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            int end = i + 1;
            while (text[i] == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }
            if (end == i + 1)
            {
                sb.Append(text[i]);
                continue;
            }
            string word = text.Substring(i + 1, end - i - 1);
            sb.Append(m_translations.TryGetValue(word, out string value) ? value : "[" + word + "]");
            i = end - 1;
        }
        string result = sb.ToString();
        m_cache.Put(text, result);
        return result;
    }

    /// <summary>The key or button bound to a game button, as ZInput names it.</summary>
    public string GetBoundKeyString(string text, bool emptyStringIfUnbound = false)
    {
        return ZInput.instance == null ? (emptyStringIfUnbound ? "" : text) : ZInput.instance.GetBoundKeyString(text, emptyStringIfUnbound);
    }

    /// <summary>Shows the UI text localised and remembers its source text for later refreshes.</summary>
    public void textToLocalize(TMP_Text text)
    {
        if (!m_textsToLocalize.TryGetValue(text, out string source))
        {
            source = text.text;
            m_textsToLocalize[text] = source;
        }
        text.text = Localize(source);
    }

    /// <summary>Forgets the UI text's source text, so the text can be given new content.</summary>
    public void RemoveTextFromCache(TMP_Text text) => m_textsToLocalize.Remove(text);
}

/// <summary>Localises the UI texts under its object.</summary>
public class Localize : MonoBehaviour
{
    private void Awake() => RefreshLocalization();

    public void RefreshLocalization()
    {
        foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>(true))
        {
            Localization.instance.textToLocalize(text);
        }
    }
}
