/*
 * Builds and drives the flap on an open obliterator this game owns. Each Update call finds that
 * obliterator, marks it found for the character, refreshes the rites and active panels, and sets
 * button visibility, icons, the switch's cross and tooltips. The flap is built on first use.
 * _container keeps the last watched obliterator, and the three button callbacks act on it.
 * ClearSession clears both panels and the flap and forgets the container.
 */
using System.Collections.Generic;
using LanleRel.ChestKit.Ui;
using static LanleRel.ChestKit.Ui.UiParts;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using UnityEngine.Events;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;
using Object = UnityEngine.Object;

namespace LanleRel.TempestRite.Domain
{
	// The flap on an open obliterator with three buttons: the rites active here, the rites
	// page, and the obliterator's switch, which is crossed out while it is off.
	internal static class RitesFlap
	{
		private static readonly List<WeatherKind> Active = new List<WeatherKind>();
		private static ChestFlap _flap;
		private static Container _container;

		/// <summary>
		/// These indices follow the order of the AddButton calls in CreateFlap, so the two must
		/// change together.
		/// </summary>
		private const int ActiveButton = 0, PageButton = 1, SwitchButton = 2;

		private static bool AnyRite()
		{
			// Returns true as soon as Enabled yields any kind.
			foreach (WeatherKind kind in ObliteratorKeys.Enabled())
				return true;
			return false;
		}

		private static ChestFlap CreateFlap()
		{
			ChestFlap flap = new ChestFlap("TempestRite", FlapPriority.TempestRite, 1);
			flap.AddButton("TempestRiteActive", OnActive);
			flap.AddButton("TempestRiteRites", OnPage);
			flap.AddButton("TempestRiteSwitch", OnSwitch);
			return flap;
		}

		internal static void Update(InventoryGui gui)
		{
			Container container = OpenObliterator(gui);

			// The list is reused between calls, so it is emptied before ActiveAt fills it again.
			Active.Clear();
			if (container) ObliteratorHints.ActiveAt(container.transform.position, Active);

			bool live = Active.Count > 0;
			// Using an obliterator for a rite counts as finding it, once per character.
			Container watched = AnyRite() || live ? container : null;
			// _container is only replaced, never cleared here, so the callbacks and the code below
			// may act on an obliterator watched in an earlier call.
			if (watched) 
			{
				_container = watched;
				RiteDiscovery.FoundObliterator();
			}
			// The rites page is offered only while the obliterator's switch is on.
			bool panelOpen = watched && ObliteratorSwitch.IsOn(watched);
			RitesPanel.Update(gui, panelOpen ? watched : null);
			ActivePanel.Update(gui, watched);

			_flap ??= CreateFlap();

			// Button visibility is only changed while an obliterator is watched. Otherwise it
			// stays as it was.
			if (watched)
			{
				_flap.SetButtonShown(ActiveButton, live);
				_flap.SetButtonShown(PageButton, panelOpen);
			}

			_flap.Update(gui, watched != null, panelOpen || live, panelOpen && RitesPanel.IsOpen || ActivePanel.IsOpen);

			// The button lookups below rely on all three buttons existing.
			if (!_flap.Exists || _flap.Buttons.Count < 3) return;

			// Unity's null check also catches a container that has been destroyed.
			if (!_container) return;

			IconButton active = _flap.Buttons[ActiveButton];
			IconButton page = _flap.Buttons[PageButton];
			IconButton close = _flap.Buttons[SwitchButton];

			// Each icon is loaded once and only set while its slot is still empty.
			if (!active.Icon.sprite) active.Icon.sprite = WeatherIcons.Hourglass();
			if (!page.Icon.sprite) page.Icon.sprite = WeatherIcons.RitesBook();
			if (!close.Icon.sprite) close.Icon.sprite = WeatherIcons.Flap();

			close.SetCrossed(!ObliteratorSwitch.IsOn(_container));
			// The tooltip lists the active rites only when there are some.
			if (live) active.SetTooltip(Messages.ActiveTooltip, ObliteratorHints.ActiveLines(_container.transform.position));
			page.SetTooltip("", Messages.PageTooltip);
			close.SetTooltip("", Messages.SwitchTooltip);
		}

		private static Container OpenObliterator(InventoryGui gui)
		{
			if (!InventoryGui.IsVisible() || !gui.m_container
				|| !gui.m_container.gameObject.activeInHierarchy) return null;

			Container container = gui.m_currentContainer;

			// Only an obliterator this game owns counts.
			if (!container || !container.IsOwner() || !ObliteratorKeys.IsObliteratorHatch(container, out _)) return null;

			return container;
		}

		private static void OnActive()
		{
			// Panel buttons respond only while the flap is grown.
			if (_container && _flap is { IsGrown: true } && InventoryGui.instance)
				ActivePanel.Toggle(InventoryGui.instance, _container);
		}

		private static void OnPage()
		{
			if (_container && _flap is { IsGrown: true } && InventoryGui.instance)
				RitesPanel.Toggle(InventoryGui.instance, _container);
		}

		// Switches the obliterator off and on; the flap itself stays as it is.
		private static void OnSwitch()
		{
			// The switch needs the flap only shown, not grown, so the obliterator can be turned
			// back on while its panels are hidden.
			if (_container && _flap is { IsShown: true })
				ObliteratorSwitch.Toggle(_container);
		}

		internal static void ClearSession()
		{
			// ClearSession resets the panels first, then the flap and the container.
			RitesPanel.ClearSession();
			ActivePanel.ClearSession();
			_flap?.Clear();
			_container = null;
		}
	}
}
