using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FieldAccess = HarmonyLib.AccessTools;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common;

/// <summary>Lets a mod claim a gamepad button: while a claim holds, the game reads the button's gamepad bindings as not pressed.</summary>
public static class KyPadMask
{
	/// <summary>Claim the game button for the calling mod as long as the condition is true.</summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public static bool Add(string gameButton, Func<bool> when, string why)
	{
		// NoInlining keeps the caller's assembly as the one found here, so the claim is logged
		// under the calling mod.
		var ctx = ModContexts.For(System.Reflection.Assembly.GetCallingAssembly());
		if (string.IsNullOrEmpty(gameButton) || when == null)
		{
			ModLog.Warn(ctx, $"KyPadMask.Add: not kept - button '{gameButton}', condition {when != null}");
			return false;
		}
		// A fixed button goes through the same per-use lookup as one that follows a setting.
		bool added = AddFor(ctx, () => gameButton, when, why);
		ModLog.Verbose(ctx, $"KyPadMask.Add: returns {added}");
		return added;
	}

	/// <summary>Claim the button gameButton names while when is true; the button is asked for again on each use, so it can follow a setting.</summary>
	internal static bool AddFor(ModContext ctx, Func<string> gameButton, Func<bool> when, string why)
	{
		lock (Claims)
			Claims.Add(new Claim
			{
				Ctx = ctx,
				ButtonOf = gameButton,
				When = when,
				Why = why ?? "",
			});
		ModLog.Verbose(ctx, $"KyPadMask: {gameButton()} claimed while {why} ({Claims.Count} claim(s))");
		return true;
	}

	/// <summary>The claim's button, or "" when asking for it threw.</summary>
	private static string SafeButton(Claim c)
	{
		string text;
		try
		{
			// A null button becomes "", which EvaluateClaims skips, so it claims no path.
			text = c.ButtonOf() ?? "";
		}
		catch (Exception e)
		{
			ModLog.Warn(c.Ctx, "KyPadMask: the button of a claim (" + c.Why + ") threw " + e.GetType().Name + ": " + e.Message);
			text = "";
		}

		if (CoreLog.On)
			ModLog.Every("KyPadMask.SafeButton", 5, $"KyPadMask.SafeButton: returns '{text}' ({c.Why})");
		return text;
	}

	/// <summary>The game's own reading of whether gameButton went down this frame, past every claim.</summary>
	public static bool RealDown(string gameButton)
	{
		ModLog.Every("KyPadMask.RealDown:93", 2, "KyPadMask.RealDown");
		return Real(() => ZInput.GetButtonDown(gameButton), "RealDown", gameButton);
	}

	/// <summary>The game's own reading of whether gameButton is held now, past every claim.</summary>
	public static bool RealHeld(string gameButton)
	{
		ModLog.Every("KyPadMask.RealHeld:99", 2, "KyPadMask.RealHeld");
		return Real(() => ZInput.GetButton(gameButton), "RealHeld", gameButton);
	}

	/// <summary>
	/// While _bypass is set, Blocks answers false, so the read sees the game's real state. The
	/// previous value is restored rather than false, so a nested call does not end an outer bypass.
	/// The finally block restores it when the read throws.
	/// </summary>
	private static bool Real(Func<bool> read, string what, string gameButton)
	{
		bool was = _bypass;
		_bypass = true;
		bool result;
		try
		{
			result = read();
		}
		finally
		{
			_bypass = was;
		}
		if (CoreLog.On)
			ModLog.Every("KyPadMask." + what + ":" + gameButton, 2, $"KyPadMask.{what}({gameButton}): returns {result}");
		return result;
	}

	/// <summary>Every claim with its button, whether it is on and why, for a trail message.</summary>
	internal static string Describe()
	{
		var parts = new List<string>();
		lock (Claims)
			foreach (var c in Claims)
				parts.Add(c.Button + "=" + (SafeWhen(c) ? "on" : "off") + " (" + c.Why + ")");
		string text = string.Join("; ", parts);
		if (CoreLog.On)
			ModLog.Every("KyPadMask.Describe", 2, "KyPadMask.Describe: returns '" + text + "'");
		return text;
	}

	/// <summary>Whether the game's button of this name is claimed now, so the game should read it as not pressed.</summary>
	internal static bool Blocks(ZInput input, string name)
	{
		// While claim conditions run, ActivePaths is only half built, so any read a condition
		// makes is let through rather than judged on it.
		if (_bypass || _evaluating || Claims.Count == 0 || input == null || name == null)
		{
			if (CoreLog.On)
				ModLog.Every("KyPadMask.Blocks:none", 5, $"KyPadMask.Blocks: {name} returns false (bypass {_bypass}, no claims {Claims.Count == 0})");
			return false;
		}

		Refresh(input);
		if (ActivePaths.Count == 0)
		{
			if (CoreLog.On)
				ModLog.Every("KyPadMask.Blocks:off", 5, "KyPadMask.Blocks: " + name + " returns false (no claim is on)");
			return false;
		}

		// A name is blocked when any of its gamepad paths is claimed, so another game button bound
		// to the same control is blocked too.
		foreach (string path in PathsOf(input, name))
			if (ActivePaths.Contains(path))
			{
				if (CoreLog.On)
					ModLog.Every("KyPadMask.Blocks:" + name, 2, "KyPadMask.Blocks: " + name + " (" + path + ") is claimed - the game reads it as not pressed");
				return true;
			}

		if (CoreLog.On)
			ModLog.Every("KyPadMask.Blocks:free", 5, "KyPadMask.Blocks: " + name + " not claimed");
		return false;
	}

	/// <summary>Work out once a frame which gamepad paths are claimed; the cached bindings are dropped when the controller layout changes.</summary>
	private static void Refresh(ZInput input)
	{
		// Claims are evaluated once per frame; later Blocks calls in the frame reuse ActivePaths.
		if (_frame == Time.frameCount)
		{
			if (CoreLog.On)
				ModLog.Every("KyPadMask.Refresh:same", 5, "KyPadMask.Refresh: this frame's claims are known");
			return;
		}

		_frame = Time.frameCount;
		ActivePaths.Clear();
		// The layout handler is attached once, at the first refresh. It only empties the path
		// cache, and paths are read again on next use.
		if (!_layoutHooked)
		{
			ZInput.OnInputLayoutChanged += () =>
			{
				PathsByName.Clear();
				ModLog.Verbose("KyPadMask: controller layout changed - bindings read again");
			};
			_layoutHooked = true;
		}

		_evaluating = true;
		try
		{
			EvaluateClaims(input);
		}
		finally
		{
			_evaluating = false;
		}
	}

	/// <summary>Ask each claim whether it is on, log when that changes, and collect the gamepad paths of the claimed buttons.</summary>
	private static void EvaluateClaims(ZInput input)
	{
		if (CoreLog.On)
			ModLog.Every("KyPadMask.EvaluateClaims", 5, "KyPadMask.EvaluateClaims");
		lock (Claims)
			foreach (var claim in Claims)
			{
				bool on = SafeWhen(claim);
				// WasOn starts false, so only switches on and off are logged, not every frame.
				if (on != claim.WasOn)
				{
					claim.WasOn = on;
					ModLog.Info(claim.Ctx, $"KyPadMask: {claim.Button} {(on ? "claimed" : "given back to the game")} ({claim.Why})");
				}
				string button = claim.Button;
				// An empty button, from an unparsed setting or a lookup that threw, claims nothing
				// even when the claim is on.
				if (on && button.Length > 0)
					foreach (string path in PathsOf(input, button))
						ActivePaths.Add(path);
			}
	}

	/// <summary>A condition that throws counts as off: a read of game state that is not there yet is not a claim.</summary>
	private static bool SafeWhen(Claim c)
	{
		try
		{
			bool result = c.When();
			if (CoreLog.On)
				ModLog.Every("KyPadMask.SafeWhen:" + c.Button, 2, $"KyPadMask.SafeWhen: {c.Button} ({c.Why}) returns {result}");
			return result;
		}
		catch (Exception e)
		{
			ModLog.Warn(c.Ctx, "KyPadMask: the condition of " + c.Button + " (" + c.Why + ") threw " + e.GetType().Name + ": " + e.Message + " - not claimed");
			return false;
		}
	}

	/// <summary>The gamepad paths of a game button; read once and kept until the controller layout changes.</summary>
	private static string[] PathsOf(ZInput input, string name)
	{
		// Results are kept even when empty or when reading threw, so a failing name is not read
		// again each frame until the layout changes.
		if (PathsByName.TryGetValue(name, out var cached))
		{
			if (CoreLog.On)
				ModLog.Every("KyPadMask.PathsOf:cached", 5, $"KyPadMask.PathsOf: {name} -> {cached.Length} path(s) (cached)");
			return cached;
		}

		var paths = new List<string>();
		try
		{
			ReadBindings(input, name, paths);
		}
		catch (Exception e)
		{
			ModLog.Warn("KyPadMask: reading the binding of '" + name + "' threw " + e.GetType().Name + ": " + e.Message + " - it is never claimed");
		}
		string[] found = paths.ToArray();
		PathsByName[name] = found;
		ModLog.Verbose("KyPadMask: '" + name + "' is bound to " + (found.Length == 0 ? "no gamepad control" : string.Join(", ", found)));
		return found;
	}

	/// <summary>Collect the &lt;Gamepad&gt; paths bound to name from the game's private button table; nothing when the name is unknown.</summary>
	private static void ReadBindings(ZInput input, string name, List<string> paths)
	{
		if (CoreLog.On)
			ModLog.Every("KyPadMask.ReadBindings", 5, "KyPadMask.ReadBindings(name=" + name + ")");
		// The field is looked up once and kept; m_buttons is the game's private table, reached by
		// reflection.
		if (_buttonsField == null)
			_buttonsField = FieldAccess.Field(typeof(ZInput), "m_buttons");
		// An unknown name or a missing field yields no paths, so that button is never blocked.
		if (_buttonsField?.GetValue(input) is not IDictionary buttons || !buttons.Contains(name))
			return;
		var entry = buttons[name];
		var action = entry?.GetType().GetProperty("ButtonAction")?.GetValue(entry, null);
		if (action?.GetType().GetProperty("bindings")?.GetValue(action, null) is not IEnumerable list)
			return;
		foreach (var binding in list)
		{
			string path = binding.GetType().GetProperty("effectivePath")?.GetValue(binding, null) as string;
			// Only gamepad paths are collected, so the same game button on keyboard or mouse keeps
			// working while it is claimed. effectivePath includes the player's rebinds.
			if (!string.IsNullOrEmpty(path) && path.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase))
				paths.Add(path);
		}
	}

	private static readonly List<Claim> Claims = new();
	private static readonly Dictionary<string, string[]> PathsByName = new(StringComparer.Ordinal);
	/// <summary>
	/// Ignores case to agree with the case-insensitive &lt;Gamepad&gt; test in ReadBindings.
	/// </summary>
	private static readonly HashSet<string> ActivePaths = new(StringComparer.OrdinalIgnoreCase);
	private static bool _bypass;
	private static bool _evaluating;
	private static FieldInfo _buttonsField;
	private static bool _layoutHooked;
	private static int _frame = -1;

	private sealed class Claim
	{
		internal Func<string> ButtonOf;
		internal ModContext Ctx;
		internal bool WasOn;
		internal Func<bool> When;
		internal string Why;
		/// <summary>
		/// Asked on every use, so a claim follows its setting without being added again.
		/// </summary>
		internal string Button => SafeButton(this);
	}
}
