using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using HarmonyLib;

using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Items.Domain;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace FenriRo.Integrations.Valheim
{
  /// <summary>
  /// Creating NEW build categories.
  ///
  /// A new category drives the same mechanisms the game uses for its own ones: the table's
  /// m_categories / m_categoryLabels lists, a BuildMenu tab cloned inside the tab container,
  /// the selection arrays indexed by category, the by-usage tag list, and the Piece's
  /// m_category.
  ///
  /// A custom category gets a NUMBER the game's own categories do not use. Tabs are
  /// cloned from the first vanilla tab and laid out in rows by their position in
  /// m_pieceCategoryTabs.
  ///
  /// The name is VISIBLE: tab, construction window and piece tooltip show it. Client only:
  /// where things are built, not what is stored.
  /// </summary>
  internal static class KyBuildCategory
  {
    /// <summary>The number counter "All" has - never an allocatable number.</summary>
    private static Piece.PieceCategory AllCategory
    {
      // Falls back to 100 when the game's enum has no "All" member. The value is only passed on as
      // the upper bound to NextNumber and Slots, so a custom number can never collide with it.
      get => Enum.TryParse("All", out Piece.PieceCategory all) ? all : (Piece.PieceCategory)100;
    }

    /// <summary>The vanilla counter "Max" = the first number a custom category can take.</summary>
    private static Piece.PieceCategory VanillaMax
    {
      // Falls back to 9 when the enum has no "Max" member. UpdateTableCategories treats every
      // number below this as vanilla and labels it from the tables.
      get => Enum.TryParse("Max", out Piece.PieceCategory max) ? max : (Piece.PieceCategory)9;
    }

    /// <summary>Our own categories: name -> number. (The nameid token is derived.)</summary>
    private static readonly Dictionary<string, Piece.PieceCategory> Own =
      new Dictionary<string, Piece.PieceCategory>();

    /// <summary>Vanilla categories are labelled by table settings, not enum names - remembered
    /// as soon as any table shows them.</summary>
    private static readonly Dictionary<Piece.PieceCategory, string> VanillaLabels =
      new Dictionary<Piece.PieceCategory, string>();

    /// <summary>A new category is pending; the next refresh brings its tabs into existence.</summary>
    private static bool _refreshNeeded = true;

    /// <summary>Keys = ByUsagePieceList instances; values = our custom usage tag id -> category the
    /// list hands out for the Usage build menu.</summary>
    private static readonly Dictionary<object, Dictionary<int, Piece.PieceCategory>> CustomTags =
      new Dictionary<object, Dictionary<int, Piece.PieceCategory>>();

    private static readonly AccessTools.FieldRef<ByUsagePieceList, Piece.UsageTagFlags[]> UsageTags =
      AccessTools.FieldRefAccess<ByUsagePieceList, Piece.UsageTagFlags[]>("m_usageTags");

    private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces =
      AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");

    private static readonly MethodInfo UpdateAvailablePieces =
      AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    private static readonly AccessTools.FieldRef<ByUsagePieceList, List<int>> AvailableTags =
      AccessTools.FieldRefAccess<ByUsagePieceList, List<int>>("m_availableTags");

    #region Definition

    /// <summary>
    /// The category for a name: an existing one, or a new one with the next free number.
    /// Calling it again with the same name returns the same category.
    /// </summary>
    internal static Piece.PieceCategory GetOrCreate(string name)
    {
      Piece.PieceCategory? existing = Find(name);
      if (existing.HasValue)
      {
        ModLog.Verbose($"KyBuildCategory.GetOrCreate: '{name}' exists = {(int)existing.Value}");
        return existing.Value;
      }

      Piece.PieceCategory number = (Piece.PieceCategory)BuildCategoryRules.NextNumber(
        Listed(), (int)AllCategory);
      // Own is filled before the token, label and tabs are made, so a second GetOrCreate with the
      // same name finds this number through Find and does not allocate again.
      Own[name] = number;

      string token = Token(name);
      // The English entry is kept for text loaded later. AddIfLoaded covers the case where the
      // game's text is already loaded and would otherwise miss the token until the next load.
      ModContexts.For(typeof(KyBuildCategory)).English[token] = name;
      int added = GameText.AddIfLoaded(new Dictionary<string, string> { { token, name } });
      // The flag is set even though CreateTabs runs right away. CreateTabs returns 0 when no Hud
      // exists yet, and the table category lists and layout are only updated by Refresh.
      _refreshNeeded = true;
      CreateTabs();
      ModLog.State("KyBuildCategory", "<none>", name,
        $"new build category {(int)number}, label ${token}, words added now={added}");
      return number;
    }

    /// <summary>
    /// The category to use for a name, or null when there is none.
    /// A number already handed out for the name is used again.
    /// </summary>
    internal static Piece.PieceCategory? Find(string name)
    {
      Piece.PieceCategory? found = null;
      if (!string.IsNullOrEmpty(name))
      {
        // Own is checked first, so a custom name shadows a vanilla one. Enum.TryParse also accepts
        // numeric strings, so "3" yields category 3 without creating anything.
        if (Own.TryGetValue(name, out Piece.PieceCategory number))
          found = number;
        else if (Enum.TryParse(name, ignoreCase: true, out Piece.PieceCategory byName))
          found = byName;
        else
        {
          Array values = Enum.GetValues(typeof(Piece.PieceCategory));
          string[] names = Enum.GetNames(typeof(Piece.PieceCategory));
          for (int i = 0; i < names.Length && i < values.Length; i++)
            if (names[i] == name)
            {
              found = (Piece.PieceCategory)values.GetValue(i);
              break;
            }
        }
      }

      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.Find: '{name}' -> {(found.HasValue ? ((int)found.Value).ToString() : "<none>")}");
      return found;
    }

    /// <summary>The numbers the game's category enum lists - all of them.</summary>
    private static int[] Listed()
    {
      Array values = Enum.GetValues(typeof(Piece.PieceCategory));
      int[] result = new int[values.Length];
      for (int i = 0; i < values.Length; i++)
        result[i] = Convert.ToInt32(values.GetValue(i));
      if (CoreLog.Due("KyBuildCategory.Listed", 5.0))
        ModLog.Every("KyBuildCategory.Listed", 5.0,
          $"KyBuildCategory.Listed: {result.Length} category number(s) listed by the game (custom={Own.Count})");
      return result;
    }

    /// <summary>The nameid token a custom category's name lives under.</summary>
    private const string TokenPrefix = "fenriro_cat_";

    private static string Token(string name)
    {
      // Lowercases the name and turns each listed separator into "_", keeping empty pieces. "Ship
      // Parts (Big)" becomes "fenriro_cat_ship_parts__big_". Names that differ only in case or
      // punctuation ("A-B", "a b") share one token, and a null name gives the bare prefix.
      string result = TokenPrefix + string.Join("_",
        (name ?? "").ToLowerInvariant().Split(" (){}[]+-!?/\\&%,.:-=<>\n".ToCharArray()));
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.Token: '{name}' -> {result}");
      return result;
    }

    #endregion

    #region Patch hooks

    /// <summary>GetNumPieceCategories must cover every number in use, not just the own ones.</summary>
    internal static int MaxCategory()
    {
      int result = BuildCategoryRules.Slots(Listed(), (int)AllCategory);
      if (CoreLog.Due("KyBuildCategory.MaxCategory", 5.0))
        ModLog.Every("KyBuildCategory.MaxCategory", 5,
          $"KyBuildCategory.MaxCategory: returns {result} (custom={Own.Count})");
      return result;
    }

    /// <summary>
    /// The game's category enum extended by our OWN - for every consumer that lists the
    /// categories itself and would otherwise enumerate only the enum's own values.
    /// </summary>
    internal static System.Array WithOwnValues(System.Array values)
    {
      // Returns the caller's own array instance when nothing is added.
      if (Own.Count == 0)
      {
        if (CoreLog.Due("KyBuildCategory.WithOwnValues:0", 5.0))
          ModLog.Every("KyBuildCategory.WithOwnValues:0", 5.0,
            $"KyBuildCategory.WithOwnValues: no custom category - {values.Length} value(s) unchanged");
        return values;
      }

      int[] baseNumbers = new int[values.Length];
      for (int i = 0; i < values.Length; i++)
        baseNumbers[i] = Convert.ToInt32(values.GetValue(i));

      List<int> own = new List<int>();
      foreach (Piece.PieceCategory number in Own.Values)
        own.Add((int)number);

      List<int> missing = BuildCategoryRules.MissingValues(baseNumbers, own);
      if (missing.Count == 0)
      {
        if (CoreLog.Due("KyBuildCategory.WithOwnValues:listed", 5.0))
          ModLog.Every("KyBuildCategory.WithOwnValues:listed", 5.0,
            $"KyBuildCategory.WithOwnValues: all {Own.Count} custom value(s) already listed " +
            $"- {values.Length} value(s) unchanged");
        return values;
      }

      // Built as a typed PieceCategory[] rather than a plain Array, so callers that cast the
      // result keep working. The caller's array is copied, not changed, and the custom numbers
      // follow the vanilla ones.
      Piece.PieceCategory[] result = new Piece.PieceCategory[values.Length + missing.Count];
      values.CopyTo(result, 0);
      for (int i = 0; i < missing.Count; i++)
        result[values.Length + i] = (Piece.PieceCategory)missing[i];

      if (CoreLog.Due("KyBuildCategory.WithOwnValues", 5.0))
        ModLog.Every("KyBuildCategory.WithOwnValues", 5.0,
          $"KyBuildCategory.WithOwnValues: {values.Length} + {missing.Count} missing custom " +
          $"= {result.Length} value(s) (custom={Own.Count})");
      return result;
    }

    /// <summary>
    /// The English name list parallel to <see cref="WithOwnValues"/> - the materials edit
    /// subtitle looks up <c>$enum_&lt;name&gt;</c> and would show an empty column for our categories.
    /// </summary>
    internal static string[] WithOwnNames(string[] names)
    {
      List<string> missing = Own.Count == 0
        ? new List<string>()
        : BuildCategoryRules.MissingNames(names, Own.Keys.ToList());
      // AddRangeToArray yields a new array; the input is never modified.
      string[] result = missing.Count == 0 ? names : names.AddRangeToArray(missing.ToArray());

      if (CoreLog.Due("KyBuildCategory.WithOwnNames", 5.0))
        ModLog.Every("KyBuildCategory.WithOwnNames", 5.0,
          $"KyBuildCategory.WithOwnNames: {names.Length} -> {result.Length} name(s) ({missing.Count} added, " +
          $"custom={Own.Count})");
      return result;
    }

    /// <summary>
    /// The "all" build menu keeps one list per category - a piece in a category without a
    /// list would NullReference in PopulateCategories, so the lists are extended up to
    /// <see cref="MaxCategory"/>.
    /// </summary>
    internal static int ExpandAvailable(PieceTable table)
    {
      int added = 0;
      // Only a table that already has pieces or faces custom categories is extended, and
      // only when it already keeps category lists.
      if (table.m_availablePieces.Count > 0 || Own.Count > 0)
      {
        Traverse traverse = Traverse.Create(table);
        var lists = traverse.Field("m_availablePiecesByCategory")
          .GetValue<List<List<Piece>>>();
        if (lists != null && lists.Count > 0)
        {
          // The free numbers can sit BEHIND "All" - the list must cover them all.
          while (lists.Count < MaxCategory())
          {
            lists.Add(new List<Piece>());
            added++;
          }
        }
      }
      if (added > 0 && CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.ExpandAvailable: {added} category list(s) added (max {MaxCategory()})");
      return added;
    }

    /// <summary>
    /// SelectCategory indexes m_selectedPiece/m_lastSelectedPiece by category - sized from the
    /// categories the tables had at startup, so a category a later table adds indexes past them.
    /// </summary>
    internal static int ResizeSelection(PieceTable table)
    {
      Traverse traverse = Traverse.Create(table);
      var lists = traverse.Field("m_availablePiecesByCategory").GetValue<List<List<Piece>>>();
      // A table without category lists gives 0, and then nothing is resized.
      int count = lists == null ? 0 : lists.Count;
      foreach (string field in new[] { "m_selectedPiece", "m_lastSelectedPiece" })
      {
        Vector2Int[] selection = traverse.Field(field).GetValue<Vector2Int[]>();
        if (selection != null && selection.Length < count)
        {
          // The arrays only grow, and new slots hold a zero Vector2Int. Array.Resize makes a new
          // array, so it must be written back to the field, which still holds the old one.
          System.Array.Resize(ref selection, count);
          traverse.Field(field).SetValue(selection);
        }
      }
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.ResizeSelection: selection arrays sized to {count}");
      return count;
    }

    /// <summary>
    /// The By-Usage list computes its tags from the build pieces - a custom category's piece
    /// is unreachable through it otherwise.
    /// </summary>
    internal static int AddUsageTags(ByUsagePieceList list, PieceTable table)
    {
      int added = 0;
      if (table == null || Own.Count == 0)
      {
        if (CoreLog.Due("KyBuildCategory.AddUsageTags:0", 5.0))
          ModLog.Every("KyBuildCategory.AddUsageTags:0", 5.0,
            $"KyBuildCategory.AddUsageTags: nothing to add - table={(table != null)}, custom={Own.Count}");
        return added;
      }

      Dictionary<Piece.PieceCategory, int> mapped = new Dictionary<Piece.PieceCategory, int>();
      Dictionary<int, Piece.PieceCategory> customIds = new Dictionary<int, Piece.PieceCategory>();
      List<int> tags = AvailableTags(list);
      // Custom ids start past the vanilla flag array, so IsCustomTagId and SafeGetTagById see them
      // as ours. With 10 vanilla flags and 6 tags already listed, the first custom id is 16 and
      // the next is 17.
      int vanilla = UsageTags(list).Length;

      foreach (Piece piece in table.m_availablePieces)
      {
        // One tag per custom category that has at least one available piece. Vanilla categories
        // and repeats are skipped.
        if (piece == null || mapped.ContainsKey(piece.m_category) || !Own.ContainsValue(piece.m_category))
          continue;
        int id = vanilla + tags.Count;
        mapped[piece.m_category] = id;
        tags.Add(id);
        customIds[id] = piece.m_category;
        added++;
      }

      // Replaced on every call, so the map only holds the ids handed out by the latest pass over
      // this list.
      CustomTags[list] = customIds;
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.AddUsageTags: {added} custom tag(s) in the by-usage list");
      return added;
    }

    /// <summary>Our own tag's label is not among the game's usage labels - translated here.</summary>
    internal static string TagName(ByUsagePieceList list, int index)
    {
      string label = null;
      List<int> available = AvailableTags(list);
      if (CustomTags.TryGetValue(list, out Dictionary<int, Piece.PieceCategory> mapped)
          && index >= 0 && index < available.Count
          && mapped.TryGetValue(available[index], out Piece.PieceCategory cat))
      {
        // First cannot miss here, because every mapped category came from Own.Values and Own
        // entries are never removed. A null label means the tag is vanilla and the game's own
        // label applies.
        label = "$" + Token(Own.First(kv => kv.Value == cat).Key);
      }
      if (CoreLog.Due("KyBuildCategory.TagName", 5.0))
        ModLog.Every("KyBuildCategory.TagName", 5.0,
          $"KyBuildCategory.TagName: index {index} -> {label ?? "<vanilla>"}");
      return label;
    }

    /// <summary>The pieces of our own Usage tag (nothing for a vanilla one - the game lists those).</summary>
    internal static int PiecesWithTag(ByUsagePieceList list, int tagId, PieceTable table,
      IList<Piece> result)
    {
      int added = 0;
      if (table == null
          || !CustomTags.TryGetValue(list, out Dictionary<int, Piece.PieceCategory> mapped)
          || !mapped.TryGetValue(tagId, out Piece.PieceCategory cat))
      {
        if (CoreLog.Due("KyBuildCategory.PiecesWithTag:0", 5.0))
          ModLog.Every("KyBuildCategory.PiecesWithTag:0", 5.0,
            $"KyBuildCategory.PiecesWithTag: tag {tagId} is not a custom one - nothing added");
        return added;
      }
      foreach (Piece piece in table.m_availablePieces)
      {
        // The Contains check keeps a piece from being listed twice when the result already holds
        // it.
        if (piece != null && piece.m_category == cat && !result.Contains(piece))
        {
          result.Add(piece);
          added++;
        }
      }
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.PiecesWithTag: tag {tagId} = category {(int)cat} - {added} piece(s)");
      return added;
    }

    /// <summary>An id outside the vanilla tag array is ours.</summary>
    internal static bool IsCustomTagId(ByUsagePieceList list, int id)
    {
      // Negative ids also count as custom, because only ids inside the vanilla array are vanilla.
      bool result = id >= 0 && id < UsageTags(list).Length ? false : true;
      if (CoreLog.Due("KyBuildCategory.IsCustomTagId", 5.0))
        ModLog.Every("KyBuildCategory.IsCustomTagId", 5.0, $"KyBuildCategory.IsCustomTagId: id {id} -> custom={result}");
      return result;
    }

    /// <summary>
    /// Vanilla's SafeGetTagById, minus its crash: ids beyond the tag array would make the raw
    /// array read throw IndexOutOfRange for everything that looks up a name or tooltip.
    /// An out-of-range id gets every flag set.
    /// </summary>
    internal static Piece.UsageTagFlags SafeGetTagById(ByUsagePieceList list, int id)
    {
      Piece.UsageTagFlags[] tags = UsageTags(list);
      // An out-of-range id gets every flag bit set (~0), so no read past the array happens.
      Piece.UsageTagFlags result = id >= 0 && id < tags.Length ? tags[id] : ~default(Piece.UsageTagFlags);
      if (CoreLog.Due("KyBuildCategory.SafeGetTagById", 5.0))
        ModLog.Every("KyBuildCategory.SafeGetTagById", 5.0,
          $"KyBuildCategory.SafeGetTagById: id {id} of {tags.Length} -> {(int)result}");
      return result;
    }

    #endregion

    #region Hud

    /// <summary>
    /// Called from the BuildMenu hooks: brings a pending new category's tab into existence
    /// before the category list is consumed.
    /// </summary>
    internal static bool RefreshIfNeeded()
    {
      bool refreshed = _refreshNeeded;
      if (refreshed)
      {
        // Cleared before Refresh, so a MarkRefresh or GetOrCreate that runs during the refresh
        // leaves the flag set for the next call instead of being lost.
        _refreshNeeded = false;
        Refresh();
      }
      if (CoreLog.Due("KyBuildCategory.RefreshIfNeeded", 5.0))
        ModLog.Every("KyBuildCategory.RefreshIfNeeded", 5.0,
          $"KyBuildCategory.RefreshIfNeeded: refreshed={refreshed}");
      return refreshed;
    }

    /// <summary>
    /// Something that must make it into the build menu can HAPPEN after the category was
    /// defined. The next menu refresh brings the tab into existence and fills it.
    /// </summary>
    internal static void MarkRefresh()
    {
      _refreshNeeded = true;
      ModLog.Verbose($"KyBuildCategory.MarkRefresh: refresh needed={_refreshNeeded}");
    }

    /// <summary>
    /// Re-fills the Hud tabs and the table category lists, then re-lays the tabs.
    /// Called after pieces were registered or moved into our categories.
    /// </summary>
    internal static int Refresh()
    {
      // Tabs are made first, so LayoutTabs finds as many tab objects as the categories need. This
      // runs even when no table exists yet.
      int tabs = CreateTabs();
      Player player = Player.m_localPlayer;
      PieceTable table = player == null ? null : BuildPieces(player);
      if (table == null || Hud.instance == null)
      {
        if (CoreLog.On)
          ModLog.Verbose($"KyBuildCategory.Refresh: tabs={tabs}, no build table yet");
        return tabs;
      }

      HashSet<Piece.PieceCategory> visible = new HashSet<Piece.PieceCategory>();
      // Visibility comes from every prefab in the table, so a category shows while the table holds
      // any piece of it.
      foreach (GameObject prefab in table.m_pieces)
      {
        Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
        if (piece != null)
          visible.Add(piece.m_category);
      }

      UpdateTableCategories(table, visible);
      LayoutTabs(table);
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.Refresh: tabs={tabs}, table categories={table.m_categories.Count}, " +
          $"visible={visible.Count}");
      return tabs;
    }

    /// <summary>
    /// Insert tab clones until the hud holds MaxCategory tabs.
    /// Existing tab objects are reused, only additions are made (insert-only).
    /// </summary>
    private static int CreateTabs()
    {
      Hud hud = Hud.instance;
      if (hud == null || hud.m_pieceCategoryTabs == null || hud.m_pieceCategoryTabs.Length == 0)
      {
        if (CoreLog.Due("KyBuildCategory.CreateTabs:0", 5.0))
          ModLog.Every("KyBuildCategory.CreateTabs:0", 5.0,
            $"KyBuildCategory.CreateTabs: no Hud tabs yet - hud={(hud != null)}");
        return 0;
      }

      int added = 0;
      // Only appends up to MaxCategory; existing tabs are never removed or reordered, because a
      // tab's index is its category.
      for (int i = hud.m_pieceCategoryTabs.Length; i < MaxCategory(); i++)
      {
        GameObject tab = CreateTab(hud);
        // AddItem returns a sequence; ToArray replaces the Hud's array with a new, longer one.
        hud.m_pieceCategoryTabs = hud.m_pieceCategoryTabs.AddItem(tab).ToArray();
        added++;
      }

      // A tab added in play must enter the category lists so the click finds a
      // matching List<Piece> (otherwise NRE when clicked).
      if (added > 0 && Player.m_localPlayer != null
          && BuildPieces(Player.m_localPlayer) != null)
      {
        // The method is looked up by name and may be null, so the call is skipped when it is not
        // found.
        UpdateAvailablePieces?.Invoke(Player.m_localPlayer, null);
      }
      if (added > 0)
        ModLog.Verbose($"KyBuildCategory: {added} Hud category tab(s) made (now {hud.m_pieceCategoryTabs.Length})");
      return added;
    }

    /// <summary>
    /// A tab the way the prefab's own are: the same clone, the click handler, and the text
    /// scaling with auto size - a fixed-size text of a long label is wider than the tab.
    /// </summary>
    private static GameObject CreateTab(Hud hud)
    {
      GameObject original = hud.m_pieceCategoryTabs[0];
      // Cloned into the same parent as the vanilla tabs and kept inactive. Unity does not
      // serialize delegates, so the clone carries no click handler until one is bound below.
      GameObject tab = UnityEngine.Object.Instantiate(original, original.transform.parent);
      tab.SetActive(false);

      UIInputHandler handler = tab.GetComponent<UIInputHandler>() ?? tab.AddComponent<UIInputHandler>();
      MethodInfo click = AccessTools.Method(typeof(Hud), "OnLeftClickCategory",
        new Type[] { typeof(UIInputHandler) });
      if (click != null)
        handler.m_onLeftDown += (Action<UIInputHandler>)Delegate.CreateDelegate(
          typeof(Action<UIInputHandler>), hud, click);

      foreach (TMP_Text text in tab.GetComponentsInChildren<TMP_Text>(true))
      {
        // Insets the text 3 units from the sides and 1 from top and bottom, so auto sizing keeps
        // long labels inside the tab frame.
        text.rectTransform.offsetMin = new Vector2(3, 1);
        text.rectTransform.offsetMax = new Vector2(-3, -1);
        text.enableAutoSizing = true;
        text.fontSizeMin = 10;
        text.fontSizeMax = 20;
        // Wrapped labels need the lines close - TMP's default spacing opens a visible gap.
        text.lineSpacing = 0.8f;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Truncate;
      }
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.CreateTab: tab cloned from '{original.name}', click handler={(click != null)}");
      return tab;
    }

    /// <summary>Show the categories that have pieces and hide the rest.</summary>
    private static int UpdateTableCategories(PieceTable table, HashSet<Piece.PieceCategory> visible)
    {
      int changed = 0;
      // Vanilla numbers 0 to VanillaMax-1 are toggled first and the custom ones after. Added
      // entries go to the end of the list.
      for (int i = 0; i < (int)VanillaMax; i++)
      {
        changed += Toggle(table, (Piece.PieceCategory)i, visible,
          VanillaLabel((Piece.PieceCategory)i));
      }
      foreach (KeyValuePair<string, Piece.PieceCategory> own in Own)
        changed += Toggle(table, own.Value, visible, "$" + Token(own.Key));

      if (changed > 0 && CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.UpdateTableCategories: {changed} category entr{(changed == 1 ? "y" : "ies")} " +
          $"changed");
      return changed;
    }

    /// <summary>One table's label for a vanilla category, remembered from any table.</summary>
    private static string VanillaLabel(Piece.PieceCategory cat)
    {
      if (!VanillaLabels.ContainsKey(cat))
      {
        foreach (PieceTable table in Resources.FindObjectsOfTypeAll<PieceTable>())
          for (int i = 0; i < table.m_categories.Count && i < table.m_categoryLabels.Count; i++)
            if (!VanillaLabels.ContainsKey(table.m_categories[i])
                && !string.IsNullOrEmpty(table.m_categoryLabels[i]))
              VanillaLabels[table.m_categories[i]] = table.m_categoryLabels[i];
      }
      // An empty label is used when no table anywhere has labelled that category.
      string label = VanillaLabels.TryGetValue(cat, out string known) ? known : string.Empty;
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.VanillaLabel: {(int)cat} -> '{label}'");
      return label;
    }

    /// <summary>One category wanted in / out of one table.</summary>
    private static int Toggle(PieceTable table, Piece.PieceCategory cat,
      HashSet<Piece.PieceCategory> visible, string label)
    {
      bool want = visible.Contains(cat);
      bool has = table.m_categories.Contains(cat);
      int changed = 0;
      if (want && !has)
      {
        table.m_categories.Add(cat);
        // Label and category are added and removed at the same index, so m_categories and
        // m_categoryLabels stay parallel.
        table.m_categoryLabels.Add(label);
        changed = 1;
      }
      else if (!want && has)
      {
        int index = table.m_categories.IndexOf(cat);
        table.m_categories.RemoveAt(index);
        table.m_categoryLabels.RemoveAt(index);
        changed = 1;
      }
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.Toggle: category {(int)cat} '{label}' wanted={want}, was in table={has} -> " +
          $"changed={changed}");
      return changed;
    }

    /// <summary>
    /// Lays the tabs out in rows: as many per row as the category root's width allows,
    /// one tab per category of the table, then resizes the background to the rows used.
    /// </summary>
    private static int LayoutTabs(PieceTable table)
    {
      Hud hud = Hud.instance;
      RectTransform tabRect = (RectTransform)hud.m_pieceCategoryTabs[0].transform;
      RectTransform buttonRoot = (RectTransform)hud.m_pieceCategoryRoot.transform;
      RectTransform mainRect = (RectTransform)hud.m_pieceSelectionWindow.transform;

      // No layout group may fight the explicit position.
      if (tabRect.parent.TryGetComponent(out HorizontalLayoutGroup group))
        group.enabled = false;

      // The tabs go into the columns the current width allows.
      Vector2 size = tabRect.rect.size;
      // At least one per row. A 500-wide root and 120-wide tabs give 4 per row; a root narrower
      // than one tab still gives 1.
      int maxPerRow = Mathf.Max((int)(buttonRoot.rect.width / size.x), 1);
      int nCategories = table.m_categories.Count;
      if (tabRect.parent.TryGetComponent(out GridLayoutGroup grid))
        grid.constraintCount = maxPerRow;

      // x centers the row: with 4 tabs 120 wide, columns sit at -180, -60, 60 and 180. y lifts the
      // block by one row (height+1) per extra row: 10 categories, 4 per row and 40-high tabs give
      // 41*2+5 = 87.
      Vector2 pos = new Vector2(-size.x * maxPerRow / 2f + size.x / 2f,
        (size.y + 1f) * Mathf.Floor((nCategories - 1) / (float)maxPerRow) + 5f);

      // Only the tabs that EXIST are positioned.
      int placed = 0;
      // A tab's index is its category: the table's categories are placed in their order, one
      // without a tab is skipped, and tabs of no table category keep their last position.
      foreach (Piece.PieceCategory category in table.m_categories)
      {
        if ((int)category < 0 || (int)category >= hud.m_pieceCategoryTabs.Length)
          continue;
        RectTransform rect = hud.m_pieceCategoryTabs[(int)category].GetComponent<RectTransform>();
        // Row r lands at pos.y - 41*(r+0.5) for 40-high tabs. In the 10-category example, row 0 is
        // at 66.5 and row 2 at -15.5.
        rect.anchoredPosition = pos + new Vector2(size.x * (placed % maxPerRow),
          -(size.y + 1f) * (Mathf.Floor(placed / (float)maxPerRow) + 0.5f));
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        placed++;
      }

      // The fixed-height background gets the extra rows.
      RectTransform background = (RectTransform)mainRect.Find("Bkg2");
      if (background != null)
      {
        // The top edge rises one row height per row beyond the first: 10 tabs at 4 per row give 2
        // extra rows, or 82 for 40-high tabs. A single row gives 0.
        background.offsetMax = new Vector2(background.offsetMax.x,
          (size.y + 1f) * Mathf.Max(0, Mathf.FloorToInt((placed - 1) / (float)maxPerRow)));
      }
      else
        ModLog.Verbose($"KyBuildCategory.LayoutTabs: background 'Bkg2' not found under " +
          $"'{mainRect.name}' - window not resized");

      // New tab labels are "$" tokens and stay untranslated until localization is refreshed.
      Localize localize = hud.GetComponentInParent<Localize>();
      if (localize != null)
        localize.RefreshLocalization();
      if (CoreLog.On)
        ModLog.Verbose($"KyBuildCategory.LayoutTabs: {placed} tab(s), {maxPerRow} per row, tab size {size}");
      return placed;
    }
    #endregion Hud
  }
}
