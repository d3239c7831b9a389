using System;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Hub.Infrastructure;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Contracts {
	// what a mod holds onto after opening a tool window - a way to close it or
	// bring it up again. Created only inside this library, never by a mod directly
	public sealed class KyWindow {
		/// <summary>
		/// Values are kept as passed, with no checks. FullId must match the key KyWindows holds
		/// this window under, because Close and BringToFront look it up by that key alone.
		/// </summary>
		internal KyWindow(string modGuid, string id, string fullId, VisualElement element, Action onClosed) {
			if (CoreLog.Due("KyWindow.KyWindow", 2d))
				ModLog.Every("KyWindow.KyWindow", 2d, $"KyWindow.KyWindow(modGuid={CoreLog.Shown(modGuid)}, id={CoreLog.Shown(id)}, fullId={CoreLog.Shown(fullId)}, element={CoreLog.Shown(element)}, onClosed={CoreLog.Shown(onClosed)})");
			ModGuid = modGuid;
			Id = id;
			// FullId has no setter at all, so the lookup key cannot change after construction.
			FullId = fullId;
			Element = element;
			OnClosed = onClosed;
		}

		// name of the mod that asked for the window
		public string ModGuid { get; private set; }

		// short name the mod gave when it asked for the window, e.g. "server" -
		// without the mod name in front
		public string Id { get; private set; }

		// lookup key for this window - mod name in front, so two mods can
		// both use the same short name for their own window
		internal string FullId { get; }

		// the window itself
		internal VisualElement Element { get; private set; }

		// called when the window closes, so a mod can stop what it was
		// doing with that window
		internal Action OnClosed { get; private set; }

		// closes this window
		public void Close() {
			ModLog.Every("KyWindow.Close:41", 2d, "KyWindow.Close");
			// Goes by FullId, not Id, so it reaches only this mod's window even when another mod
			// uses the same short name.
			KyWindows.Remove(FullId, "KyWindow.Close");
		}

		// brings this window to the front
		public void BringToFront() {
			ModLog.Every("KyWindow.BringToFront:47", 2d, "KyWindow.BringToFront");
			KyWindows.Front(FullId);
		}
	}
}
