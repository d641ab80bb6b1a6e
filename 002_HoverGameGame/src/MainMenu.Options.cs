/*
 * Builds the main menu's race-setup panel and implements the handlers for the option pickers on
 * both the main screen and the settings screen. Every picker handler follows the same order:
 * derive the next value from Session.Settings with a record `with` copy, save the settings, then
 * refresh the labels that display that value. The race-setup panel also holds a pending
 * chase-ghost pick. That pick comes from a fetched ranking list, overrides the saved GhostRival
 * cycle while the same track and direction stay selected, and is dropped otherwise. Further
 * handlers open and close the other sub-screens by toggling _frontDoor, and select tracks and
 * craft by index into _tracks and _craft.
 */
using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Discovery;
using HoverGame.Core.Progression;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Game.Net;
using HoverGame.Game.Ui;

namespace HoverGame.Game;

public partial class MainMenu : Control
{
	private void BuildRaceSetupBox()
	{
		// The panel starts hidden; ShowRaceSetup toggles its scroll container, and the buttons get
		// their text later from RefreshRaceSetup.
		_raceSetupBox = MenuLayout.CenteredScroll(this, 440, 14, out _raceSetupScroll);
		_raceSetupScroll.Visible = false;
		_raceSetupBox.AddChild(Title("RACE SETUP", 48, new Color(0.55f, 0.85f, 1f)));
		_raceSetupBox.AddChild(Title("Custom-config races don't set a track best time.", 13, new Color(1, 1, 1, 0.5f)));
		_raceSetupBox.AddChild(new HSeparator());

		// Buttons are created with empty text because RefreshRaceSetup writes each "Label:  value"
		// string from the current settings.
		_lapsBtn = CycleButton.Make("", f => CycleLaps(f));
		_raceSetupBox.AddChild(_lapsBtn);
		_directionBtn = CycleButton.Make("", f => CycleDirection(f));
		_raceSetupBox.AddChild(_directionBtn);
		_setupChar = CycleButton.Make("", f => CycleBotCharacter(f));
		_raceSetupBox.AddChild(_setupChar);
		_oppCraft = CycleButton.Make("", f => CycleOpponentCraft(f));
		_raceSetupBox.AddChild(_oppCraft);
		_weatherBtn = CycleButton.Make("", f => CycleWeather(f));
		_raceSetupBox.AddChild(_weatherBtn);
		_todBtn = CycleButton.Make("", f => CycleTimeOfDay(f));
		_raceSetupBox.AddChild(_todBtn);
		_fuelBtn = CycleButton.Make("", f => CycleFuel(f));
		_raceSetupBox.AddChild(_fuelBtn);
		_damageBtn = CycleButton.Make("", f => CycleDamage(f));
		_raceSetupBox.AddChild(_damageBtn);
		_collisionsBtn = CycleButton.Make("", f => CycleCollisions(f));
		_raceSetupBox.AddChild(_collisionsBtn);
		_aidsBtn = CycleButton.Make("", f => CycleAids(f));
		_raceSetupBox.AddChild(_aidsBtn);
		// Chase / ghost-rival pickers.
		_chaseBtn = CycleButton.Make("", f => CycleChase(f));
		// The browse button fills the rival popup, and a pick from it overrides this button's
		// cycled value until it is cleared.
		_raceSetupBox.AddChild(_chaseBtn);
		// Pick any rival from the ranking list into the chase button.
		_browseRivalsBtn = MenuButton("Browse rivals…");
		_browseRivalsBtn.Pressed += () => BrowseRivals();
		_raceSetupBox.AddChild(_browseRivalsBtn);
		// The popup is parented to the menu itself rather than to the scrolling box, so its items
		// are independent of the scroll container's layout.
		_rivalPopup = new PopupMenu();
		_rivalPopup.IndexPressed += OnRivalPicked;
		AddChild(_rivalPopup);
		_ghostOverlayBtn = CycleButton.Make("", f => CycleGhostOverlay(f));
		_raceSetupBox.AddChild(_ghostOverlayBtn);
		_raceSetupBox.AddChild(new HSeparator());
		var go = MenuButton("START RACE");
		// The panel is closed before StartRace, so focus returns to the race button first.
		go.Pressed += () => { ShowRaceSetup(false); StartRace(); };
		_raceSetupBox.AddChild(go);
		var back = MenuButton("BACK");
		back.Pressed += () => ShowRaceSetup(false);
		_raceSetupBox.AddChild(back);
	}

	private void ShowRaceSetup(bool on)
	{
		// The front door and this panel are mutually exclusive: exactly one of the two is visible.
		_frontDoor.Visible = !on;
		_raceSetupScroll.Visible = on;
		// On open the labels are refreshed from saved settings and the scroll is reset to the top,
		// so the laps button is on screen when it takes focus.
		if (on) { RefreshRaceSetup(); _raceSetupScroll.ScrollVertical = 0; _lapsBtn.GrabFocus(); }
		else _raceButton.GrabFocus();
	}

	private void RefreshRaceSetup()
	{
		// This can be called before BuildRaceSetupBox has run (for example from CycleBotCharacter
		// on the main screen), so it does nothing until the buttons exist.
		if (_lapsBtn == null) return;
		var s = Session.Settings;
		_lapsBtn.Text = "Laps:  " + (s.RaceLaps <= 0 ? "Track default" : s.RaceLaps.ToString());
		_directionBtn.Text = "Direction:  " + (s.Direction == TrackDirection.Reverse ? "Reverse" : "Forward");
		_setupChar.Text = "Rivals:  " + s.BotCharacter;
		_oppCraft.Text = "Opponent craft:  " + OppCraftName(s.Opponents);
		_weatherBtn.Text = "Weather:  " + WeatherName(s.Weather);
		_todBtn.Text = "Time of day:  " + TimeOfDayName(s.TimeOfDay);
		_fuelBtn.Text = "Fuel:  " + ToggleName(s.FuelMode);
		_damageBtn.Text = "Damage:  " + ToggleName(s.DamageMode);
		_collisionsBtn.Text = "Opponent collisions:  " + (s.OpponentCollisions ? "On" : "Off");
		_aidsBtn.Text = "Driving aids:  " + AidsName(s);
		// The chase/ghost rival only applies where a ghost runs: Time Trial, or Standard
		// with the ghost switched on.
		bool ghostRace = s.Mode == RaceMode.TimeTrial || (s.Mode == RaceMode.Standard && s.GhostInStandard);
		// A pending pick only counts while the track/direction it was picked on is the
		// one showing; otherwise a stale name would send a route-scoped ghost to another
		// track.
		if (_pendingRivalName != null && _pendingRivalKey != TrackRoutes.EffectiveId(
				Session.SelectedTrackId, s.Direction))
			ClearPendingRival();
		// A pending pick from the browse list takes precedence over the saved GhostRival choice in
		// the label.
		_chaseBtn.Text = "Chase ghost:  " + (_pendingRivalName is { } n ? n : GhostRivalName(s.GhostRival));
		// The chase and browse buttons are disabled for any race without a ghost, so a pick cannot
		// be made that would have no effect.
		_chaseBtn.Disabled = !ghostRace;
		_browseRivalsBtn.Disabled = !ghostRace;
		_ghostOverlayBtn.Text = "Ghost in Standard:  " + (s.GhostInStandard ? "On" : "Off");
		// The overlay switch only matters in Standard mode; Time Trial always has a ghost.
		_ghostOverlayBtn.Disabled = s.Mode != RaceMode.Standard;
	}

	/// <summary>
	/// Cycling returns the chase button to the four GhostRival values, so any browsed pick is
	/// discarded first.
	/// </summary>
	private void CycleChase(int dir)
	{
		ClearPendingRival();
		// Four values are cycled; any value that GhostRivalName does not match displays as "World
		// record".
		Session.Settings = Session.Settings with { GhostRival = (RaceGhostRival)Wrap((int)Session.Settings.GhostRival + dir, 4) };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private void BrowseRivals()
	{
		string route = TrackRoutes.EffectiveId(Session.SelectedTrackId, Session.Settings.Direction);
		// The button stays disabled while the fetch runs, so repeated presses cannot start
		// overlapping requests; the RefreshRaceSetup in the callback re-enables it when a ghost
		// race is selected.
		_browseRivalsBtn.Disabled = true;
		// The top 10 ghosts are requested for the track-plus-direction route, the same key that
		// OnRivalPicked stores and RefreshRaceSetup checks.
		GhostClient.FetchTop(this, route, 10, metas =>
		{
			// The list is kept so OnRivalPicked can map the popup's item index back to a player
			// id.
			_rivalMetas = metas;
			_rivalPopup.Clear();
			// For an empty result a single disabled placeholder item is shown, so the popup still
			// opens but nothing in it can be picked.
			if (metas.Count == 0)
			{
				_rivalPopup.AddItem("No ranked ghosts yet");
				_rivalPopup.SetItemDisabled(0, true);
			}
			else for (int i = 0; i < metas.Count; i++)
				_rivalPopup.AddItem($"{i + 1}.  {metas[i].Name}  —  {metas[i].Time:0.00}s");
			RefreshRaceSetup();
			// The popup opens at the browse button's screen position; ResetSize shrinks it to the
			// new item count after Clear.
			_rivalPopup.Position = (Vector2I)_browseRivalsBtn.GetScreenPosition();
			_rivalPopup.ResetSize();
			_rivalPopup.Popup();
		});
	}

	private void OnRivalPicked(long index)
	{
		int i = (int)index;
		// The bounds check covers the placeholder case: with an empty list, index 0 fails the test
		// and nothing is stored.
		if (i < 0 || i >= _rivalMetas.Count) return;
		var m = _rivalMetas[i];
		_pendingRivalPlayerId = m.PlayerId;
		_pendingRivalName = m.Name;
		// The route key is recorded at pick time, so a later change of track or direction makes
		// RefreshRaceSetup discard this pick.
		_pendingRivalKey = TrackRoutes.EffectiveId(Session.SelectedTrackId, Session.Settings.Direction);
		RefreshRaceSetup();
	}

	// Drop a pick: the chase button falls back to the GhostRival cycle.
	private void ClearPendingRival()
	{
		// All three fields are nulled together; RefreshRaceSetup tests only the name, so a stale
		// key would otherwise outlive its pick.
		_pendingRivalPlayerId = null;
		_pendingRivalName = null;
		_pendingRivalKey = null;
	}

	/// <summary>
	/// Two-state options ignore the direction argument and simply flip.
	/// </summary>
	private void CycleGhostOverlay(int dir)
	{
		Session.Settings = Session.Settings with { GhostInStandard = !Session.Settings.GhostInStandard };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private static string GhostRivalName(RaceGhostRival r) => r switch
	{
		RaceGhostRival.SecondPlace => "#2 on the board",
		RaceGhostRival.ThirdPlace => "#3 on the board",
		RaceGhostRival.PersonalBest => "Personal best",
		_ => "World record",
	};

	private void CycleLaps(int dir)
	{
		// Example: at 10 laps, +1 gives 11, which wraps to 0 (track default).
		int laps = Wrap(Session.Settings.RaceLaps + dir, 11); // 0 = track default, 1..10
		Session.Settings = Session.Settings with { RaceLaps = laps };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private void CycleDirection(int dir)
	{
		// Direction has two values, so either press direction flips it.
		var d = (TrackDirection)Wrap((int)Session.Settings.Direction + dir, 2);
		Session.Settings = Session.Settings with { Direction = d };
		Session.SaveSettings();
		RefreshRaceSetup();
		// The main-screen best time is keyed by track and direction, so it is refreshed too; the
		// RefreshRaceSetup call above also drops a rival picked for the other direction.
		Refresh();
	}

	private void CycleOpponentCraft(int dir)
	{
		// Three craft policies; any value OppCraftName does not match reads "All default".
		var o = (OpponentCraft)Wrap((int)Session.Settings.Opponents + dir, 3);
		Session.Settings = Session.Settings with { Opponents = o };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private void CycleWeather(int dir)
	{
		// Seven weather slots, including Random; the unmatched value reads "Track default" in
		// WeatherName.
		var w = (WeatherChoice)Wrap((int)Session.Settings.Weather + dir, 7);
		Session.Settings = Session.Settings with { Weather = w };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private void CycleTimeOfDay(int dir)
	{
		// Six time-of-day slots; the unmatched value reads "Track Default".
		var t = (TimeOfDay)Wrap((int)Session.Settings.TimeOfDay + dir, 6);
		Session.Settings = Session.Settings with { TimeOfDay = t };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private void CycleFuel(int dir)
	{
		// Fuel and damage share the three-state RaceToggle, whose unmatched value is shown as
		// "Track default".
		var t = (RaceToggle)Wrap((int)Session.Settings.FuelMode + dir, 3);
		Session.Settings = Session.Settings with { FuelMode = t };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private void CycleDamage(int dir)
	{
		var t = (RaceToggle)Wrap((int)Session.Settings.DamageMode + dir, 3);
		Session.Settings = Session.Settings with { DamageMode = t };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private void CycleCollisions(int dir)
	{
		// Like the other flips, this ignores dir.
		Session.Settings = Session.Settings with { OpponentCollisions = !Session.Settings.OpponentCollisions };
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private static string OppCraftName(OpponentCraft o) => o switch
	{
		OpponentCraft.SameAsPlayer => "Same as mine",
		OpponentCraft.Random => "Mixed",
		_ => "All default",
	};

	/// Off / Steering / Full aids bundle, surfaced per-race. A mixed state reads as
	/// Custom until the player picks a bundle.
	private static string AidsName(GameSettings s)
	{
		// Only three exact combinations get a bundle name; a combination set through the settings
		// screen's individual toggles, such as auto-accelerate alone, falls to "Custom".
		if (s.SteeringAssist && s.AutoAccelerate && s.BrakingAssist) return "Full";
		if (s.SteeringAssist && !s.AutoAccelerate && !s.BrakingAssist) return "Steering";
		if (!s.SteeringAssist && !s.AutoAccelerate && !s.BrakingAssist) return "Off";
		return "Custom";
	}

	private void CycleAids(int dir)
	{
		var s = Session.Settings;
		// Custom is treated as Full, so from a mixed state one forward press wraps to Off (2+1=3
		// wraps to 0) and one backward press gives Steering.
		int step = AidsName(s) switch { "Steering" => 1, "Full" or "Custom" => 2, _ => 0 };
		step = Wrap(step + dir, 3);
		// Each step turns on a cumulative set: step 0 clears all three aids, step 1 sets steering
		// only, and step 2 sets all three.
		Session.Settings = s with
		{
			SteeringAssist = step >= 1,
			AutoAccelerate = step >= 2,
			BrakingAssist = step >= 2,
		};
		Session.SaveSettings();
		RefreshRaceSetup();
	}

	private static string WeatherName(WeatherChoice w) => w switch
	{
		WeatherChoice.Clear => "Clear",
		WeatherChoice.Overcast => "Overcast",
		WeatherChoice.Storm => "Storm",
		WeatherChoice.Fog => "Fog",
		WeatherChoice.Superstorm => "Superstorm",
		WeatherChoice.Random => "Random",
		_ => "Track default",
	};

	private static string TimeOfDayName(TimeOfDay t) => t switch
	{
		TimeOfDay.Dawn => "Dawn",
		TimeOfDay.Noon => "Noon",
		TimeOfDay.Dusk => "Dusk",
		TimeOfDay.Night => "Night",
		TimeOfDay.Random => "Random",
		_ => "Track Default",
	};

	private static string ToggleName(RaceToggle t) => t switch
	{
		RaceToggle.On => "On",
		RaceToggle.Off => "Off",
		_ => "Track default",
	};

	private HBoxContainer ServerRow()
	{
		var row = new HBoxContainer();
		// The host field expands to fill the row, and the port field keeps a 90-pixel minimum
		// width beside it.
		row.AddThemeConstantOverride("separation", 8);
		var label = new Label { Text = "Server", VerticalAlignment = VerticalAlignment.Center };
		label.AddThemeFontSizeOverride("font_size", 20);
		row.AddChild(label);
		_serverHost = new LineEdit { Text = Session.Settings.ServerHost, PlaceholderText = "host / IP", SizeFlagsHorizontal = SizeFlags.ExpandFill };
		// Both submit and focus loss commit the field, so a value is saved even if the player taps
		// elsewhere without pressing enter.
		_serverHost.TextSubmitted += _ => CommitServerField();
		_serverHost.FocusExited += CommitServerField;
		// On focus the touch keyboard margin is reserved, and the commit handlers shrink it again.
		_serverHost.FocusEntered += () => OnFieldFocused(_serverHost);
		row.AddChild(_serverHost);
		_serverPort = new LineEdit { Text = Session.Settings.ServerPort.ToString(), CustomMinimumSize = new Vector2(90, 0) };
		_serverPort.TextSubmitted += _ => CommitServerField();
		_serverPort.FocusExited += CommitServerField;
		_serverPort.FocusEntered += () => OnFieldFocused(_serverPort);
		row.AddChild(_serverPort);
		return row;
	}

	private HBoxContainer DiscoveryRow()
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 8);
		var label = new Label { Text = "Discovery", VerticalAlignment = VerticalAlignment.Center };
		label.AddThemeFontSizeOverride("font_size", 20);
		row.AddChild(label);
		_discoveryUrl = new LineEdit
		{
			Text = Session.Settings.DiscoveryUrl,
			PlaceholderText = "http://host:8080 (optional)",
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		_discoveryUrl.TextSubmitted += _ => CommitDiscoveryField();
		_discoveryUrl.FocusExited += CommitDiscoveryField;
		_discoveryUrl.FocusEntered += () => OnFieldFocused(_discoveryUrl);
		row.AddChild(_discoveryUrl);
		return row;
	}

	private void CommitDiscoveryField()
	{
		// The discovery address is optional; an empty or whitespace value is saved as an empty
		// string after Trim.
		if (_discoveryUrl == null) return; // a close-time FocusExited after the scene is gone
		// Committing means the keyboard is finished with, so the margin reserved by OnFieldFocused
		// is released.
		if (_kbSpacer != null) _kbSpacer.CustomMinimumSize = Vector2.Zero;
		Session.Settings = Session.Settings with { DiscoveryUrl = _discoveryUrl.Text.Trim() };
		Session.SaveSettings();
		// The field is rewritten with the trimmed saved value, so it shows exactly what is stored.
		_discoveryUrl.Text = Session.Settings.DiscoveryUrl;
	}

	private void OnFieldFocused(Control field)
	{
		// Desktop and controller players get no spacer or scroll adjustment.
		if (!DisplayServer.IsTouchscreenAvailable()) return;
		// Godot has no keyboard-shown notification, and the native virtual keyboard covers
		// half the screen — so reserve a bottom margin roughly its height.
		_kbSpacer.CustomMinimumSize = new Vector2(0, GetViewport().GetVisibleRect().Size.Y * 0.5f);
		// The scroll is deferred so it runs after the spacer's new minimum size has been laid out;
		// otherwise the added space would not yet exist to scroll into.
		Callable.From(() => _settingsScroll.EnsureControlVisible(field)).CallDeferred();
	}

	private void CommitServerField()
	{
		if (_serverHost == null) return; // a close-time FocusExited after the scene is gone
		if (_kbSpacer != null) _kbSpacer.CustomMinimumSize = Vector2.Zero;
		// A non-numeric port keeps the previously saved port instead of failing; for example "abc"
		// leaves the saved port unchanged.
		int port = int.TryParse(_serverPort.Text, out var p) ? p : Session.Settings.ServerPort;
		// Clamped is applied to the combined record, so both fields are normalized before saving.
		Session.Settings = (Session.Settings with { ServerHost = _serverHost.Text, ServerPort = port }).Clamped();
		Session.SaveSettings();
		// Both fields are rewritten from the saved settings, so any change made by Clamped or by a
		// rejected port shows up immediately.
		_serverHost.Text = Session.Settings.ServerHost;
		_serverPort.Text = Session.Settings.ServerPort.ToString();
	}

	private void ShowBrowser(bool on)
	{
		_frontDoor.Visible = !on;
		// Each sub-screen's own Open call makes it visible; closing hides it here and returns
		// focus to the race button so controller navigation keeps working.
		if (on) _serverBrowser.Open();
		else
		{
			_serverBrowser.Visible = false;
			_raceButton.GrabFocus();
		}
	}

	private void OnJoinServer(string host, int port)
	{
		// The chosen server is saved as the default address before the online scene loads.
		Session.Settings = (Session.Settings with { ServerHost = host, ServerPort = port }).Clamped();
		Session.SaveSettings();
		BeginLoad("res://scenes/Online.tscn");
	}

	private void ShowProfile(bool on)
	{
		_frontDoor.Visible = !on;
		if (on) _profileScreen.Open();
		else
		{
			_profileScreen.Visible = false;
			_raceButton.GrabFocus();
		}
	}

	private void ShowGarage(bool on)
	{
		_frontDoor.Visible = !on;
		if (on) _garageScreen.Open();
		else
		{
			_garageScreen.Visible = false;
			RebuildOwnedCraftList(); // buying can enable a new owned craft
			Refresh();               // the main screen's craft label + hint
			RefreshCraftStage();     // unlock/stat changes take effect on the right stage
			_raceButton.GrabFocus();
		}
	}

	private void ShowGraph(bool on)
	{
		_frontDoor.Visible = !on;
		if (on) _graphScreen.OpenTracks();
		else
		{
			_graphScreen.Visible = false;
			_raceButton.GrabFocus();
		}
	}

	private void ShowSettings(bool on)
	{
		_frontDoor.Visible = !on;
		_settingsScroll.Visible = on;
		// Opening resets the settings scroll to the top and focuses its first control.
		if (on) { _settingsScroll.ScrollVertical = 0; _scheme.GrabFocus(); }
		else
		{
			// Any keyboard spacer left from a focused field is cleared so the next opening has no
			// blank margin.
			_kbSpacer.CustomMinimumSize = Vector2.Zero;
			_raceButton.GrabFocus();
		}
	}

	private void LoadTrackList()
	{
		// The track index is looked up from the saved id; if the saved track is no longer listed,
		// selection falls back to the first track.
		_tracks.AddRange(GameContent.ListTracks());
		_trackIndex = _tracks.IndexOf(Session.SelectedTrackId);
		if (_trackIndex < 0) _trackIndex = 0;
		// SelectTrack saves the chosen id back into the settings, replacing a saved id that was
		// not found.
		SelectTrack(_trackIndex);
	}

	private void CycleTrack(int dir) => SelectTrack(Wrap(_trackIndex + dir, _tracks.Count));

	private void SelectTrack(int index)
	{
		_trackIndex = index;
		// The id is stored both on Session and in settings.TrackId, then the labels, background
		// and map are refreshed for the new track.
		string track = _tracks[index];
		Session.SelectedTrackId = track;
		Session.Settings = Session.Settings with { TrackId = track };
		Session.SaveSettings();
		Refresh();
		RefreshBackground();
		RefreshMap();
	}


	private void SelectTrackById(string id)
	{
		int i = _tracks.IndexOf(id);
		// A listed id goes through the normal path so _trackIndex stays in sync.
		if (i >= 0) { SelectTrack(i); return; }
		// Not on the local list: trust the server's definition of its map.
		Session.SelectedTrackId = id;
		// An unlisted id leaves _trackIndex unchanged, so a later CycleTrack steps from the last
		// listed track.
		Session.Settings = Session.Settings with { TrackId = id };
		Session.SaveSettings();
		Refresh();
		RefreshBackground();
		RefreshMap();
	}

	private void LoadCraftList()
	{
		RebuildOwnedCraftList();
		// RebuildOwnedCraftList has already corrected _craftIndex, so this selects a valid owned
		// craft and saves it.
		SelectCraft(_craftIndex);
	}

	/// Builds `_craft` from the craft *owned* in the profile (craft that fail to load are
	/// skipped). Falls back to the default craft if nothing is owned yet.
	private void RebuildOwnedCraftList()
	{
		_craft.Clear();
		// Each listed craft is loaded so that ownership can be tested against its tuning data.
		foreach (string id in GameContent.ListCraft())
		{
			CraftTuning c;
			try { c = GameContent.LoadCraft(id); }
			catch (ContentLoadException) { continue; }
			if (CraftUnlockRules.IsOwned(c, Session.Profile)) _craft.Add(id);
		}
		// The "default" fallback keeps _craft non-empty, so indexing and CycleCraft's wrap always
		// have at least one entry.
		if (_craft.Count == 0) _craft.Add("default");
		// If the saved craft is no longer owned, the index falls to 0 rather than staying on a
		// craft that cannot be chosen.
		_craftIndex = _craft.IndexOf(Session.SelectedCraftId);
		if (_craftIndex < 0) _craftIndex = 0;
	}

	private void CycleCraft(int dir) => SelectCraft(Wrap(_craftIndex + dir, _craft.Count));

	private void SelectCraft(int index)
	{
		_craftIndex = index;
		string craft = _craft[index];
		Session.SelectedCraftId = craft;
		Session.Settings = Session.Settings with { CraftId = craft };
		Session.SaveSettings();
		Refresh();
		RefreshCraftStage();
	}

	private void CycleMode(int dir)
	{
		// Three race modes; the main screen's opponent and rival buttons become disabled whenever
		// the mode is not Standard.
		var mode = (RaceMode)Wrap((int)Session.Settings.Mode + dir, 3);
		// Keeps the legacy TimeTrial flag in step with the mode.
		Session.Settings = Session.Settings with { Mode = mode, TimeTrial = mode == RaceMode.TimeTrial };
		Session.SaveSettings();
		Refresh();
	}

	private void CycleColorblind(int dir)
	{
		// Four colorblind modes; any value ColorblindName does not match shows as "Off".
		var mode = (ColorblindMode)Wrap((int)Session.Settings.Colorblind + dir, 4);
		Session.Settings = Session.Settings with { Colorblind = mode };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void CycleTextScale(int dir)
	{
		// The text scale moves through the TextScaleSteps table by way of Step, not by free
		// increments.
		Session.Settings = Session.Settings with { TextScale = Step(TextScaleSteps, Session.Settings.TextScale, dir) };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void ToggleReduceMotion(int dir)
	{
		Session.Settings = Session.Settings with { ReduceMotion = !Session.Settings.ReduceMotion };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void CycleTouchScale(int dir)
	{
		Session.Settings = Session.Settings with { TouchScale = Step(TouchScaleSteps, Session.Settings.TouchScale, dir) };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void CycleDifficulty(int dir)
	{
		var difficulty = (FieldDifficulty)Wrap((int)Session.Settings.Difficulty + dir, 3);
		Session.Settings = Session.Settings with { Difficulty = difficulty };
		Session.SaveSettings();
		Refresh();
	}

	private void CycleOpponents(int dir)
	{
		// Shifting to a zero base before wrapping keeps the range 1 to 7; for example, 7 opponents
		// plus one gives 7, which wraps to 0, and adding 1 back yields 1.
		int count = Wrap(Session.Settings.BotCount - 1 + dir, 7) + 1; // 1–7 opponents
		Session.Settings = Session.Settings with { BotCount = count };
		Session.SaveSettings();
		Refresh();
	}

	/// Cycles the bot character through the menu options, wrapping around.
	private void CycleBotCharacter(int dir)
	{
		var opts = BotCharacter.MenuOptions;
		// The saved name is matched without regard to case.
		int i = System.Linq.Enumerable.ToList(opts).FindIndex(
			o => o.Equals(Session.Settings.BotCharacter, System.StringComparison.OrdinalIgnoreCase));
		// A saved name that is not among the options counts as the first entry, so the next press
		// moves relative to it.
		if (i < 0) i = 0;
		string name = opts[Wrap(i + dir, opts.Count)];
		Session.Settings = Session.Settings with { BotCharacter = name };
		Session.SaveSettings();
		// The rival choice is shown on both the main screen and the race-setup panel, so both are
		// refreshed.
		Refresh();
		RefreshRaceSetup();
	}

	private void CycleScheme(int dir)
	{
		// Only two schemes exist, so the direction argument is ignored; the same two-way flip
		// applies to handedness and VFX quality.
		var scheme = Session.Settings.TouchScheme == TouchScheme.Tank ? TouchScheme.Stick : TouchScheme.Tank;
		Session.Settings = Session.Settings with { TouchScheme = scheme };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void CycleHandedness(int dir)
	{
		var h = Session.Settings.TouchHandedness == Handedness.RightHanded ? Handedness.LeftHanded : Handedness.RightHanded;
		Session.Settings = Session.Settings with { TouchHandedness = h };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void CycleSensitivity(int dir)
	{
		// Sensitivity and deadzone move through their step tables by way of Step, in the same way
		// as the text and touch scales.
		Session.Settings = Session.Settings with { SteerSensitivity = Step(SensitivitySteps, Session.Settings.SteerSensitivity, dir) };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void CycleDeadzone(int dir)
	{
		Session.Settings = Session.Settings with { ThrottleDeadzone = Step(DeadzoneSteps, Session.Settings.ThrottleDeadzone, dir) };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void ToggleHaptics(int dir)
	{
		Session.Settings = Session.Settings with { HapticsEnabled = !Session.Settings.HapticsEnabled };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void ToggleVfx(int dir)
	{
		var vfx = Session.Settings.VfxQuality == VfxQuality.High ? VfxQuality.Low : VfxQuality.High;
		Session.Settings = Session.Settings with { VfxQuality = vfx };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void ToggleDebug(int dir)
	{
		Session.Settings = Session.Settings with { DebugMode = !Session.Settings.DebugMode };
		Session.SaveSettings();
		RefreshSettings();
	}

	/// <summary>
	/// The three aid toggles change single flags, which is how the race-setup panel's aids label
	/// can come to read "Custom".
	/// </summary>
	private void ToggleSteeringAssist(int dir)
	{
		Session.Settings = Session.Settings with { SteeringAssist = !Session.Settings.SteeringAssist };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void ToggleAutoAccelerate(int dir)
	{
		Session.Settings = Session.Settings with { AutoAccelerate = !Session.Settings.AutoAccelerate };
		Session.SaveSettings();
		RefreshSettings();
	}

	private void ToggleBrakingAssist(int dir)
	{
		Session.Settings = Session.Settings with { BrakingAssist = !Session.Settings.BrakingAssist };
		Session.SaveSettings();
		RefreshSettings();
	}
}
