using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FenriRo.Configuration;
using FenriRo.Core;
using FenriRo.Features.Hub.Domain;
using UnityEngine;

namespace FenriRo.Common;

/// <summary>A configurable gamepad combination: hold the first buttons and press the last one.</summary>
public sealed class KyPadCombo
{
	private readonly ModContext _ctx;
	/// <summary>
	/// Answer of Down() for the frame in _frame; later calls in that same frame return it
	/// unchanged.
	/// </summary>
	private bool _down;
	/// <summary>
	/// Setting text last parsed. It starts null, so a setting whose value is null is never parsed
	/// and _press stays null.
	/// </summary>
	private string _parsedText;
	private string _press;
	private int _testPresses;
	/// <summary>
	/// -1 never equals Time.frameCount, so the first Down() always evaluates.
	/// </summary>
	private int _frame = -1;
	private string[] _held = new string[0];

	private KyPadCombo(ModContext ctx, ConfigEntry<string> setting, string id)
	{
		ModLog.Every("KyPadCombo.KyPadCombo:36", 2, "KyPadCombo.KyPadCombo");

		_ctx = ctx;
		Setting = setting;
		Id = id;
	}

	/// <summary>The combination's name in logs and clash reports: the mod's name, the section and the key.</summary>
	public string Id { get; }

	/// <summary>The setting itself, in case something else wants to watch it.</summary>
	public ConfigEntry<string> Setting { get; }

	/// <summary>What the setting says, for a message or the setting's description.</summary>
	public string Shown => PadComboRules.Shown(Setting?.Value);

	/// <summary>Bind the setting, claim the combination's final button through KyPadMask while the held buttons are down, and redraw the hints when the player changes it.</summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public static KyPadCombo Bind(ConfigFile config, string section, string key, string defaultCombo, string what)
	{
		// NoInlining on Bind keeps the caller's assembly as the one found here. If Bind were
		// inlined, the lookup would go one frame too far.
		var ctx = ModContexts.For(System.Reflection.Assembly.GetCallingAssembly());
		string description = what + " on a gamepad: hold the first buttons and press the last one (game button names joined with '+', default " + PadComboRules.Shown(defaultCombo) + "). None = no gamepad combo. Controller support has not been tested with a real controller.";
		var setting = config.Bind(section, key, defaultCombo, description);

		// Id reads e.g. MyMod/Controls/Open; PressForTests can match on the part after the last
		// slash.
		var combo = new KyPadCombo(ctx, setting, ctx.Name + "/" + section + "/" + key);
		lock (All)
			All.Add(combo);
		// The claimed button is the parsed final button, or null when the setting does not parse,
		// which claims nothing. It is on only while HeldNow is true, so the final button is hidden
		// from the game just while the held buttons are down.
		KyPadMask.AddFor(ctx, () =>
		{
			if (!combo.Parse())
				return null;
			return combo._press;
		}, combo.HeldNow, combo.Id + " (" + combo.Shown + ") is held");

		// Only hints and clash warnings are refreshed here; the next Parse call sees the new text
		// and reparses it.
		setting.SettingChanged += (_, _) =>
		{
			ModLog.Info(ctx, "KyPadCombo: " + combo.Id + " is now " + combo.Shown);
			KyKeyHints.Redraw();
			WarnClashes();
		};
		ModLog.Verbose(ctx, "KyPadCombo: " + combo.Id + " bound - " + combo.Shown);
		// Every Bind checks against all combinations bound so far, so a clash shows up once the
		// second of the pair is bound.
		int clashes = WarnClashes();
		ModLog.Verbose(ctx, string.Format("KyPadCombo.Bind: returns {0} ({1} clash(es))", combo.Id, clashes));
		return combo;
	}

	// --- Checking --------------------------------------------------------

	/// <summary>A press: the held buttons are down now and the final button went down this frame; answered once per frame.</summary>
	public bool Down()
	{
		// A queued test press and the log line are used once per frame, not once per caller.
		if (_frame == Time.frameCount)
		{
			if (CoreLog.On)
				ModLog.Every("KyPadCombo.Down:cached", 2, string.Format("KyPadCombo.Down: {0} returns {1} (same frame)", Id, _down));
			return _down;
		}

		_frame = Time.frameCount;

		_down = false;

		// Test presses are served before parsing, so they fire even when the setting is None or
		// does not parse.
		if (_testPresses > 0)
		{
			_testPresses--;
			_down = true;
			ModLog.Info(_ctx, string.Format("KyPadCombo: {0} pressed (test press, {1} left)", Id, _testPresses));
			return _down;
		}

		if (!Parse())
		{
			if (CoreLog.On)
				ModLog.Every("KyPadCombo.Down:off", 2, "KyPadCombo.Down: " + Id + " returns false (no combo: " + Shown + ")");
			return _down;
		}

		// RealDown reads past KyPadMask, since this combination's own claim hides the final button
		// from the game while the held buttons are down.
		bool pressed = KyPadMask.RealDown(_press) && HeldNow();
		_down = pressed;
		if (_down)
			ModLog.Info(_ctx, "KyPadCombo: " + Id + " pressed (" + Shown + ")");
		else if (CoreLog.On)
			ModLog.Every("KyPadCombo.Down:" + Id, 2, "KyPadCombo.Down: " + Id + " returns false (" + Shown + " not pressed)");
		return _down;
	}

	/// <summary>The combination is held now - not only at the frame the last button went down - for gates that open while it is held.</summary>
	public bool Held()
	{
		bool held = Parse() && KyPadMask.RealHeld(_press) && HeldNow();
		if (CoreLog.On)
			ModLog.Every("KyPadCombo.Held:" + Id, 2, string.Format("KyPadCombo.Held: {0} returns {1}", Id, held));
		return held;
	}

	/// <summary>The combination as the player's binding says it now, e.g. LT + LB + Back; the setting's text when there is no combination or no localization.</summary>
	public string Glyphs()
	{
		if (!Parse() || Localization.instance == null)
		{
			string shown = Shown;
			if (CoreLog.On)
				ModLog.Every("KyPadCombo.Glyphs:text", 2, "KyPadCombo.Glyphs: " + Id + " returns '" + shown + "' (no combo or no localization)");
			return shown;
		}

		// Held buttons first and the final button last, each shown as the player's current
		// binding.
		string glyphs = PadComboRules.JoinGlyphs(_held.Concat(new[] { _press })
			.Select(b => Localization.instance.GetBoundKeyString(b, true)).ToList());
		// An empty join falls back to the setting's text.
		if (glyphs.Length == 0)
			glyphs = Shown;
		if (CoreLog.On)
			ModLog.Every("KyPadCombo.Glyphs:" + Id, 2, "KyPadCombo.Glyphs: " + Id + " returns '" + glyphs + "'");
		return glyphs;
	}

	/// <summary>Every held button of the combination is down now, read past the claims.</summary>
	private bool HeldNow()
	{
		// A combination with no held buttons is never held, so Down, Held and its claim all stay
		// off for it.
		bool held = Parse() && _held.Length > 0;
		if (held)
			foreach (string game in _held)
				held &= KyPadMask.RealHeld(game);
		if (CoreLog.On)
			ModLog.Every("KyPadCombo.HeldNow:" + Id, 2, string.Format("KyPadCombo.HeldNow: {0} returns {1}", Id, held));
		return held;
	}

	/// <summary>Turn the setting into game button names again when it has changed; no file access, only a string comparison.</summary>
	private bool Parse()
	{
		string text = Setting?.Value;
		// Per call only the raw text is compared; a reparse happens only when it differs from the
		// last parsed text.
		if (!string.Equals(text, _parsedText, StringComparison.Ordinal))
		{
			_parsedText = text;
			// A failed parse nulls _press, which is what every caller tests.
			if (!PadComboRules.TryParse(text, out _held, out _press))
				_press = null;
			ModLog.Verbose(_ctx, "KyPadCombo: " + Id + " read '" + text + "' - " + Shown);
		}

		bool parsed = _press != null;
		if (CoreLog.On)
			ModLog.Every("KyPadCombo.Parse:" + Id, 5, string.Format("KyPadCombo.Parse: {0} returns {1}", Id, parsed));
		return parsed;
	}

	/// <summary>Queue one test press for a combination by its id or the end of its id; the next Down() returns down. Reports what was done, naming the known combinations when the name is wrong.</summary>
	internal static string PressForTests(string id)
	{
		KyPadCombo? combo;
		// An exact id wins over a match on the part after a slash, e.g. 'Open' finds
		// 'MyMod/Controls/Open'. With several matches on that part, the first one bound is taken.
		lock (All)
			combo = All.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
				?? All.FirstOrDefault(c => c.Id.EndsWith("/" + id, StringComparison.OrdinalIgnoreCase));
		if (combo == null)
		{
			string report = "no combo '" + id + "' (known: " + List() + ")";
			ModLog.Warn("KyPadCombo.PressForTests: " + report);
			return report;
		}

		combo._testPresses++;
		ModLog.Info(combo._ctx, "KyPadCombo: test press queued for " + combo.Id + " (" + combo.Shown + ")");
		return combo.Id;
	}

	/// <summary>Every combination with what it is currently set to, for a trail message listing them.</summary>
	internal static string List()
	{
		string list;
		lock (All)
			list = string.Join("; ", All.Select(c => c.Id + "=" + c.Shown));
		if (CoreLog.On)
			ModLog.Every("KyPadCombo.List", 2, "KyPadCombo.List: returns '" + list + "'");
		return list;
	}

	// --- Logging ---------------------------------------------------------

	/// <summary>Report clashes between the hub combination and every registered combination; returns how many clashed.</summary>
	internal static int WarnClashes()
	{
		var settings = new List<KeyValuePair<string, string>>();
		// The hub combination joins the check under a fixed id. Its default text is used while the
		// hub setting is not bound.
		string hub = ModSettings.HubPadCombo?.Value ?? "JoyLTrigger+JoyLBumper+JoyBack";
		settings.Add(new KeyValuePair<string, string>("FenriRo/General/Hub Gamepad Combo", hub));
		lock (All)
			settings.AddRange(All.Select(c => new KeyValuePair<string, string>(c.Id, c.Setting?.Value)));

		var clashes = PadComboRules.Clashes(settings);
		foreach (string clash in clashes)
			ModLog.Warn("KyPadCombo: gamepad combo clash - " + clash + "; change one of them in the config");
		if (CoreLog.On)
			ModLog.Every("KyPadCombo.WarnClashes", 2, string.Format("KyPadCombo.WarnClashes: returns {0} ({1} combo(s))", clashes.Count, settings.Count));
		return clashes.Count;
	}

	private static readonly List<KyPadCombo> All = new();
}
