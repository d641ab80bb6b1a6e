/*
 * Turns each tick's race simulation into what the player sees, hears and feels. It builds one
 * visual per entrant and the chase camera, then SyncVisuals moves crafts, wake, hazards, creatures
 * and world effects to the current state. CueRaceEvents compares the current state with fields
 * kept from the last tick, such as _prevBoost, _prevCollided, _prevProjectiles, _settledRocks and
 * _hazardCaught, so each sound, toast, buzz or shake fires on the change rather than on every
 * tick. Camera trauma is added by AddTrauma and by the quake tremor, and UpdateCamera decays it
 * and squares it into shake. UpdateAudio drives the engine, nearby rival engines and the acoustic
 * environment, and UpdateHud feeds gauges, minimap, wind, sea and lightning.
 */
using System.Collections.Generic;
using System.Linq;
using HoverGame.Core.Audio;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;
using HoverGame.Game.Adapters;
using HoverGame.Game.Ui;
using HoverGame.Game.Visuals;
using Godot;

namespace HoverGame.Game;

/// <summary>The race's presentation: craft visuals, renderers, camera, HUD and audio, and the cues
/// diffed out of each tick's sim state.</summary>
public partial class Main : Node3D
{
    /// <summary>Seconds between the nearest herd's calls.</summary>
    private const float WildlifeCallSeconds = 12f;
    /// <summary>Seconds the engine takes to wind down after the finish.</summary>
    private const float PostRaceFadeSeconds = 2.5f;

    /// <summary>Each racer's visual, keyed by entrant id.</summary>
    private readonly Dictionary<int, CraftVisual> _visuals = new();
    // Last tick's projectiles: a new one is a launch, a vanished one with a blast radius went off.
    private readonly Dictionary<int, Projectile> _prevProjectiles = new();
    /// <summary>
    /// Ids of rocks whose landing has already been cued; HashSet.Add returns false for a known id,
    /// so each rock plays its impact and leaves its scorch once.
    /// </summary>
    private readonly HashSet<int> _settledRocks = new();
    /// <summary>
    /// Reused every tick so the wake list is not reallocated; each tuple holds the entrant id, its
    /// Godot position, whether it is over water, and its horizontal speed.
    /// </summary>
    private readonly List<(int, Vector3, bool, float)> _wakeScratch = new();

    /// <summary>
    /// One visual per entrant, stored by id so SyncVisuals can find it; a missing survival profile
    /// gives a max integrity of 0.
    /// </summary>
    private void BuildCraftVisuals()
    {
        var accents = Palette.Current;
        var quality = Session.Settings.VfxQuality;
        foreach (var entrant in _race.Entrants)
        {
            // IsPlayer is tested first, so the player always gets the player accent even if also
            // flagged as the ward; every other non-ward entrant gets the rival accent.
            var color = entrant.IsPlayer ? accents.Player : entrant.IsWard ? accents.Highlight : accents.Rival;
            var visual = CraftVisual.Build(color, entrant.Tuning, quality, entrant.Loadout,
                entrant.EffectiveSurvival?.MaxIntegrity ?? 0f);
            // Visuals start with the current headlight toggle, so crafts built at any point match
            // the rest.
            visual.SetHeadlights(_headlightsOn);
            if (!entrant.IsPlayer)
            {
                // Only rivals and the ward get nameplates and distance LOD; the player's own craft
                // is always drawn at full detail.
                visual.AddNameplate(entrant.Name, Session.Settings.TextScale);
                visual.EnableDistanceLod(quality);
            }
            AddChild(visual);
            _visuals[entrant.Id] = visual;
        }
    }

    private void BuildCamera()
    {
        // Current = true makes this the active view as soon as it enters the tree.
        _camera = new Camera3D { Fov = BaseFov, Current = true };
        AddChild(_camera);
        // Shake and the speed-widened view follow the reduce-motion setting.
        _shakeScale = Session.Settings.ReduceMotion ? 0f : 1f;
    }

    private TeratornRenderer NewTeratornRenderer()
    {
        // The ground height is read through a closure at use time, so _heightField must be
        // assigned before the renderer queries it.
        var renderer = new TeratornRenderer { GroundHeight = (x, z) => _heightField!.Height(x, z) };
        AddChild(renderer);
        return renderer;
    }

    /// <summary>Every craft, the ghost and the world's renderers to the race's current state.</summary>
    private void SyncVisuals()
    {
        // One tick value feeds every sync below, so water, sea, hazards and creatures share the
        // same phase.
        long tick = _race.WorldTick;
        _wakeScratch.Clear();
        foreach (var entrant in _race.Entrants)
        {
            // Entrants with no visual are skipped here and are therefore also left out of the
            // wake.
            if (!_visuals.TryGetValue(entrant.Id, out var visual)) continue;
            SyncCraft(visual, entrant.State, tick);
            var velocity = entrant.State.Velocity;
            // Only horizontal speed drives the wake: a velocity of (3, 10, 4) gives 5.
            _wakeScratch.Add((entrant.Id, GodotConvert.ToGodot(entrant.State.Position), visual.OverWater,
                Mathf.Sqrt(velocity.X * velocity.X + velocity.Z * velocity.Z)));
        }
        // The ghost is synced only when both the replay and its visual exist, and it is hidden
        // once its driver reports Exhausted.
        if (_ghost is { } ghost && _ghostVisual is { } ghostVisual)
        {
            SyncCraft(ghostVisual, ghost.Ghost.State, tick);
            ghostVisual.Visible = !ghost.Driver.Exhausted;
        }
        // The wake's water is set before Sync so the wake uses this tick's surface.
        _wake.SetWater(_track.Water, tick, Dt);
        _wake.Sync(_wakeScratch);

        var player = _race.Player;
        _hazardRenderer.Sync(_race.Hazards);
        _projectiles.Sync(_race.Projectiles);
        _rockfall.Sync(_race.Rockfalls);
        _checkpoints.SetWaterLevel(_race.CurrentWaterLevel);
        _checkpoints.SetSeaTick(tick);
        // After the finish the gate markers stop updating and keep their last set.
        if (!player.Progress.Finished)
            _checkpoints.Sync(_race.Route.Successors(player.Progress.CurrentGate));
        _trackHazards.Sync(_track.TrackHazards, tick, Dt, _track);
        // Wildlife is given time in seconds as tick times Dt.
        _wildlife.Sync(WildlifeCalls.Evaluate(_track, tick, Dt), tick * Dt);
        _waterspouts.Sync(_race.WaterspoutPositions);
        _earthquake.Sync(_race.EarthquakeTremor01, _race.EarthquakeChasmsOpen, Dt);
        _wormhole.Sync(_race.WormholePresent, _race.WormholeWarpsThisTick.Count > 0, Dt);
        SyncTeratorns();
        _blind.Update(player.State.BlindTimer);
        // The HUD disappears while blindness has taken it or while _noHud is set.
        _hud.Visible = !_blind.HudLost && !_noHud;
    }

    private void SyncCraft(CraftVisual visual, in CraftState state, long tick)
    {
        // The lift is computed first because the spray drop depends on it; all three water values
        // are set before visual.Sync reads the state.
        float lift = RaceSceneBuilder.WaterRideLift(_track.Water, _heightField!, state.Position, tick, Dt);
        visual.WaterLift = lift;
        visual.OverWater = RaceSceneBuilder.IsOverWater(_track.Water, _heightField!, state.Position, tick, Dt);
        visual.SprayDrop = RaceSceneBuilder.WaterSurfaceDrop(_track.Water, state.Position, lift, tick, Dt);
        visual.Sync(in state);
    }

    private void SyncTeratorns()
    {
        var birds = _race.Teratorns;
        // Renderers are only ever added, never removed, so a wave of birds leaves spare renderers
        // that get a default state.
        while (_teratorns.Count < birds.Count)
            _teratorns.Add(NewTeratornRenderer());
        for (int i = 0; i < _teratorns.Count; i++)
        {
            // A renderer with no bird behind it gets an empty state.
            var bird = i < birds.Count ? birds[i] : default;
            // A default state has Grab false, so NearestGrabbed returns null for spare renderers.
            _teratorns[i].Sync(in bird, NearestGrabbed(in bird));
            // The shadow showed itself this run.
            _sawCreature |= bird.Active;
        }

        var self = _race.Player.State;
        // Entering a grab (GrabTimer above 0) shows a toast and buzzes for 200 ms; leaving it
        // shows the release toast; _wasGrabbed holds last tick's value.
        bool grabbed = self.GrabTimer > 0f;
        if (grabbed && !_wasGrabbed)
        {
            _hud.ShowEvent("TIME TO FLY!", OnlineMain.TeratornToast);
            Buzz(200);
        }
        else if (!grabbed && _wasGrabbed)
            _hud.ShowEvent("BACK ON TRACK!", OnlineMain.SafeToast);
        _wasGrabbed = grabbed;

        // A live dive aimed near the player keeps its warning up while it lasts.
        var at = GodotConvert.ToGodot(self.Position);
        // The warning is shown every tick a live Swoop or TalonGrab dive is centred within
        // SwoopNoticeRadius of the player on the ground plane, and it is suppressed once the
        // player is already held.
        foreach (var bird in birds)
            if (!grabbed && bird.Active && bird.Swoop.Live
                && bird.Action is TeratornAction.Swoop or TeratornAction.TalonGrab
                && OnlineMain.WithinXZ(at, GodotConvert.ToGodot(bird.Swoop.Center), SwoopNoticeRadius))
                _hud.ShowEvent(bird.Grab ? "INCOMING — TALONS!" : "INCOMING!", OnlineMain.TeratornToast);
    }

    /// <summary>The grabbed craft a grabbing teratorn is drawn carrying: the nearest one on the ground plane.</summary>
    private Vector3? NearestGrabbed(in TeratornState bird)
    {
        // Only a bird that is both grabbing and in TalonGrab carries a craft.
        if (!bird.Grab || bird.Action != TeratornAction.TalonGrab)
            return null;
        Vector3? best = null;
        // Starting at GrabPinMaxDistSq means a grabbed craft at or beyond that distance is never
        // pinned, and null comes back.
        float bestSq = GrabPinMaxDistSq;
        foreach (var entrant in _race.Entrants)
        {
            // Only crafts that are currently held are candidates.
            if (entrant.State.GrabTimer <= 0f) continue;
            float dx = entrant.State.Position.X - bird.Position.X, dz = entrant.State.Position.Z - bird.Position.Z;
            // Squared ground-plane distance avoids a square root: dx 3 and dz 4 give 25, compared
            // against the squared limit.
            float d2 = dx * dx + dz * dz;
            if (d2 < bestSq) { bestSq = d2; best = GodotConvert.ToGodot(entrant.State.Position); }
        }
        return best;
    }

    /// <summary>The tick's sim state diffed against the last tick's into sounds, HUD events and shake.</summary>
    private void CueRaceEvents(in InputIntent intent)
    {
        var player = _race.Player;
        var self = player.State;
        var progress = player.Progress;
        long tick = _race.WorldTick;
        var accents = Palette.Current;

        // Any change of gate counts, and the remembered gate is updated even at the finish so the
        // change is not replayed.
        if (progress.CurrentGate != _prevCheckpoint)
        {
            _prevCheckpoint = progress.CurrentGate;
            if (!progress.Finished)
            {
                // A lap wrap with Lap 1 of 3 shows "LAP 2/3", and Lap 2 of 3 shows "FINAL LAP", so
                // Lap is counted from zero here.
                _audio.PlayOneShot(AudioCues.Checkpoint);
                // Crossing the lap line wraps the gate back to -1.
                if (progress.CurrentGate < 0)
                    _hud.ShowEvent(progress.Lap == _track.Laps - 1 ? "FINAL LAP" : $"LAP {progress.Lap + 1}/{_track.Laps}",
                        accents.Highlight);
            }
        }
        // The _finishCued latch plays the finish once; confetti is only for first place.
        if (progress.Finished && !_finishCued)
        {
            _finishCued = true;
            _audio.PlayOneShot(AudioCues.Finish);
            if (progress.FinishPlace == 1) _hud.Confetti();
        }
        // Any change in the respawn count plays the cue once.
        if (player.Respawns != _prevRespawns)
        {
            _prevRespawns = player.Respawns;
            _audio.PlayOneShot(AudioCues.Respawn);
        }
        // Only the start of a boost plays; _prevBoost is refreshed every tick so holding boost
        // stays silent.
        if (self.Boosting && !_prevBoost)
            _audio.PlayOneShot(AudioCues.Boost);
        _prevBoost = self.Boosting;
        // A collision adds trauma 0.35 and a 40 ms buzz, and disabling adds 0.7 and 150 ms;
        // AddTrauma caps the total at 1, so both in one tick from zero give 1.0.
        if (self.Collided && !_prevCollided)
        {
            _audio.PlayOneShot(AudioCues.Impact);
            AddTrauma(0.35f);
            Buzz(40);
        }
        _prevCollided = self.Collided;
        if (self.Disabled && !_prevDisabled)
        {
            _audio.PlayOneShot(AudioCues.Crash);
            AddTrauma(0.7f);
            Buzz(150);
        }
        _prevDisabled = self.Disabled;

        // A rival's dropped hazard, or a slow field, around the player.
        bool inHazard = EngineAudioDrive.HazardSlow01(_track.Hazards, self.Position) > 0f
            || _race.Hazards.Any(z => z.OwnerId != player.Id && OnlineMain.WithinXZ(
                GodotConvert.ToGodot(z.Position), GodotConvert.ToGodot(self.Position), z.Radius));
        // Sounds only on entering; hazards owned by the player are excluded, so standing in one's
        // own drop stays silent.
        if (inHazard && !_prevInHazard)
            _audio.PlayOneShot(AudioCues.Hazard);
        _prevInHazard = inHazard;

        int position = _race.PlayerPosition();
        // No place toast in escort runs, after the finish, or on the first tick while _prevPos is
        // not above 0; moving from 4 to 3 shows "P3" in the repair accent, and losing a place uses
        // the hazard accent.
        if (_ward is null && !progress.Finished && _prevPos > 0 && position != _prevPos)
            _hud.ShowEvent($"P{position}", position < _prevPos ? accents.Repair : accents.Hazard);
        _prevPos = position;

        // Track hazards, pickups, world events and combat are cued in this order every tick.
        CueTrackHazards(self.Position, tick);
        CollectPickups(self);
        CueWorldEvents(self.Position, tick);
        UpdateCombat(player.Id, self.Position);

        // Standing still mid-race earns one nudge until the craft moves again.
        if (_phase == Phase.Racing && !progress.Finished && self.Velocity.Length() < 1f && Mathf.Abs(intent.Throttle) < 0.05f)
            _idleSeconds += Dt;
        else
        {
            // Any movement or throttle resets both the timer and the latch, so the next standstill
            // can earn another nudge.
            _idleSeconds = 0f;
            _idleQuipped = false;
        }
        // The idle cue plays once after IdleQuipSeconds of speed under 1 and throttle under 0.05
        // while racing.
        if (_idleSeconds >= IdleQuipSeconds && !_idleQuipped)
        {
            _idleQuipped = true;
            _audio.PlayOneShot(AudioCues.Idle);
        }
    }

    /// <summary>
    /// _hazardCaught is indexed in step with TrackHazards and must be at least as long; a hazard's
    /// sound plays only on the tick the player enters it.
    /// </summary>
    private void CueTrackHazards(System.Numerics.Vector3 at, long tick)
    {
        var hazards = _track.TrackHazards;
        for (int i = 0; i < hazards.Count; i++)
        {
            var hazard = hazards[i];
            // Rockfalls and volcanoes are heard through their rocks.
            if (hazard.Type is TrackHazardType.Rockfall or TrackHazardType.Volcano) continue;
            var d = at - hazard.At;
            d.Y = 0f;
            // The reach test is inclusive on the ground plane: radius 5 and an offset of (3, 4)
            // give 25 ≤ 25, which counts as caught; a Period of 0 or less means the hazard is
            // always on.
            bool caught = d.LengthSquared() <= hazard.Radius * hazard.Radius
                && (hazard.Period <= 0f || hazard.ActiveAt(tick, Dt));
            if (caught && !_hazardCaught[i])
                _audio.PlayOneShot(hazard.Type switch
                {
                    TrackHazardType.Geyser => AudioCues.Geyser,
                    TrackHazardType.CrossJet => AudioCues.CrossJet,
                    TrackHazardType.Magnet => AudioCues.Magnet,
                    _ => AudioCues.Hazard,
                });
            _hazardCaught[i] = caught;
        }
    }

    private void CollectPickups(in CraftState self)
    {
        // The pickup sync returns the kind collected this tick or null; anything other than Shield
        // is shown as a boost.
        var picked = _pickups.Sync(GodotConvert.ToGodot(self.Position), self.PickupCooldown);
        if (picked is { } kind)
        {
            bool shield = kind == PickupKind.Shield;
            _hud.ShowEvent(shield ? "SHIELD UP" : "BOOST UP",
                shield ? new Color(0.4f, 0.8f, 1f) : new Color(1f, 0.7f, 0.2f));
        }
        // Artifacts are collected here, by the host: the first find of each joins the profile.
        for (int i = _artifacts.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt(i) never shifts an artifact that has not yet
            // been checked.
            var artifact = _artifacts[i];
            var d = self.Position - artifact.Position;
            d.Y = 0f;
            // Ground-plane reach test, inclusive of the radius.
            if (d.LengthSquared() > artifact.Radius * artifact.Radius) continue;
            // The artifact leaves the world even if already known; only a first discovery saves
            // the profile and shows the toast.
            _artifacts.RemoveAt(i);
            _pickups.CollectArtifact(GodotConvert.ToGodot(artifact.Position));
            if (!Session.Profile.DiscoverArtifact(artifact.ArtifactId)) continue;
            Session.SaveProfile();
            _toast.Show("Artifact found: " + Artifacts.NameOf(artifact.ArtifactId), UiTheme.Gold);
        }
    }

    /// <summary>The world's own events: rocks, smashed obstacles, eruptions, warps, the quake, the
    /// waterfall mist, the creature's cry and the herds.</summary>
    private void CueWorldEvents(System.Numerics.Vector3 at, long tick)
    {
        // Any volcano on the track makes every landed rock scorch the ground.
        bool volcanic = _track.TrackHazards.Any(h => h.Type == TrackHazardType.Volcano);
        foreach (var rock in _race.Rockfalls)
        {
            // Skips rocks still falling and rocks already handled.
            if (!rock.Settled || !_settledRocks.Add(rock.Id)) continue;
            // 900 is 30 squared, so the impact is heard within 30 units on all three axes.
            if ((rock.Position - at).LengthSquared() < 900f)
                _audio.PlayOneShot(AudioCues.RockImpact);
            // An eruption's fireballs char the ground they land on.
            if (volcanic)
                _scorch.AddScorch(GodotConvert.ToGodot(rock.Position));
        }
        // Each index returned by the obstacle sync selects the track obstacle for the burst; its
        // smash is heard within 30 units.
        foreach (int index in _obstacleField.Sync(_race.DestroyedObstacles, _race.SplitObstacles, Dt))
        {
            var obstacle = _track.Obstacles[index];
            _smashFx.Burst(GodotConvert.ToGodot(obstacle.Position), obstacle.Radius);
            if ((obstacle.Position - at).LengthSquared() < 900f)
                _audio.PlayOneShot(AudioCues.Smash);
        }
        // Eruptions play one sound and add trauma 0.3 per tick however many there are and wherever
        // they are.
        if (_race.EruptionsThisTick.Count > 0)
        {
            _audio.PlayOneShot(AudioCues.Eruption);
            AddTrauma(0.3f);
        }
        // Each warp exit within BlastAudibleRange plays its own cue.
        foreach (var exit in _race.WormholeWarpsThisTick)
            if ((exit - at).LengthSquared() <= BlastAudibleRange * BlastAudibleRange)
                _audio.PlayOneShot(AudioCues.WormholeWarp);

        bool chasmsOpen = _race.EarthquakeChasmsOpen;
        // Only the opening of the chasms plays the quake and adds trauma 0.6.
        if (chasmsOpen && !_prevChasmsOpen)
        {
            _audio.PlayOneShot(AudioCues.Quake);
            AddTrauma(0.6f);
        }
        _prevChasmsOpen = chasmsOpen;
        // The tremor sets a floor on trauma: a tremor of 1 keeps it at 0.4 or more while
        // UpdateCamera decays it.
        _trauma = Mathf.Max(_trauma, _race.EarthquakeTremor01 * 0.4f);

        // On tracks without waterfalls _inWaterfall is left untouched.
        if (_track.Waterfalls.Count > 0)
        {
            bool inside = _track.Waterfalls.Any(fall => fall.Contains(at));
            // The mist flash fires only on entering a fall.
            if (inside && !_inWaterfall)
                _hud.Flash(new Color(0.7f, 0.85f, 0.95f, 0.45f));
            _inWaterfall = inside;
        }

        var cry = CreatureCalls.Evaluate(_track, tick, Dt);
        // A cry is played at its seed and position, and _heardCreature stays set once true.
        if (cry.Cry)
        {
            _audio.PlayCreatureCry(cry.Seed, cry.Position);
            _heardCreature = true;
        }

        // The timer drops by Dt each tick; when it runs out it resets to 12 s even if no herd is
        // found.
        if ((_wildlifeCallTimer -= Dt) <= 0f)
        {
            _wildlifeCallTimer = WildlifeCallSeconds;
            var herds = WildlifeCalls.Evaluate(_track, tick, Dt).Where(g => g.Kind == WildlifeKind.Herd).ToList();
            if (herds.Count > 0)
                _audio.PlayWildlife(AudioCues.Herd, herds.OrderBy(g => (g.Center - at).LengthSquared()).First().Center);
        }
    }

    /// <summary>Shots, perks, launches and blasts: the player's own always heard, others' within earshot.</summary>
    private void UpdateCombat(int selfId, System.Numerics.Vector3 at)
    {
        // Squaring once lets every check below compare squared distances.
        const float earshotSq = BlastAudibleRange * BlastAudibleRange;
        // The player's own shots are always heard, and others' only within earshot.
        foreach (var shot in _race.ShotsThisTick)
            if (shot.FirerId == selfId || (shot.Origin - at).LengthSquared() <= earshotSq)
                _audio.PlayOneShot(AudioCues.Weapon);
        _weapons.Sync(_race.ShotsThisTick, Dt);
        foreach (var perk in _race.PerksThisTick)
        {
            // The player's perk gets a sound and a green flash; a rival's perk is heard only if
            // its craft is found and within earshot.
            if (perk.CraftId == selfId)
            {
                _audio.PlayOneShot(AudioCues.Perk);
                _hud.Flash(new Color(0.45f, 0.95f, 0.55f, 0.3f));
            }
            else if (_race.Entrants.FirstOrDefault(e => e.Id == perk.CraftId) is { } user
                     && (user.State.Position - at).LengthSquared() <= earshotSq)
                _audio.PlayOneShot(AudioCues.Perk);
        }

        var projectiles = _race.Projectiles;
        // A launch is a projectile id absent last tick; only the player's own launches play, as a
        // seeker when TurnRate is above 0, otherwise a bolt.
        foreach (var projectile in projectiles)
            if (!_prevProjectiles.ContainsKey(projectile.Id) && projectile.OwnerId == selfId)
                _audio.PlayOneShot(projectile.TurnRate > 0f ? AudioCues.Seeker : AudioCues.Bolt);
        // A blast is a last-tick projectile with a blast radius that is gone now and within
        // earshot, the player's own included, and it adds trauma 0.25.
        foreach (var (id, gone) in _prevProjectiles)
            if (gone.BlastRadius > 0f && projectiles.All(p => p.Id != id)
                && (gone.Position - at).LengthSquared() <= earshotSq)
            {
                _audio.PlayOneShot(AudioCues.Blast);
                AddTrauma(0.25f);
            }
        // The snapshot is rebuilt only after both comparisons, since clearing earlier would lose
        // last tick's set.
        _prevProjectiles.Clear();
        foreach (var projectile in projectiles)
            _prevProjectiles[projectile.Id] = projectile;
    }

    /// <summary>The player's engine, the three nearest rivals', and the place's acoustics.</summary>
    private void UpdateAudio(in InputIntent intent)
    {
        var player = _race.Player;
        var self = player.State;
        float hazardSlow = EngineAudioDrive.HazardSlow01(_track.Hazards, self.Position);
        var drive = EngineAudioDrive.Player(in self, intent, player.Tuning.MaxSpeed, hazardSlow);
        // Throttle moves at most 4 per second, about 0.067 per tick at a Dt of 1/60.
        _engineThrottle = Mathf.MoveToward(_engineThrottle, drive.Throttle, Dt * 4f);
        // After the finish the engine winds down.
        float wind = _phase == Phase.Finished ? Mathf.Max(0f, 1f - _postRaceAmbient / PostRaceFadeSeconds) : 1f;
        // After the finish, throttle and speed fade linearly over 2.5 s: at 1.25 s they are
        // halved, and at 2.5 s they reach 0; boost, steer and lateral are not faded.
        _audio.SetEngineState(_engineThrottle * wind, drive.Speed01 * wind, drive.Boost01, drive.Steer01, drive.Lateral01);

        // Up to three non-player entrants within 110 units, nearest first; a rival with a MaxSpeed
        // of 0 reports a speed fraction of 0, and boost is passed as 1 or 0.
        var nearest = _race.Entrants
            .Where(e => !e.IsPlayer && (e.State.Position - self.Position).LengthSquared() <= 110f * 110f)
            .OrderBy(e => (e.State.Position - self.Position).LengthSquared()).Take(3)
            .Select(e => new RivalEngineState(e.Id, e.State.Position, e.LastIntent.Throttle,
                e.Tuning.MaxSpeed > 0f ? Mathf.Clamp(e.State.Velocity.Length() / e.Tuning.MaxSpeed, 0f, 1f) : 0f,
                e.State.Boosting ? 1f : 0f, EngineVoice.For(e.Tuning, null, GameContent.EngineVoices),
                SpatialAudio.DopplerFactor(self.Position, self.Velocity, e.State.Position, e.State.Velocity, 0.7f, 1.4f)))
            .ToList();
        _audio.SetRivalEngines(nearest);

        var listener = self.Position;
        // An upward ray of 8 units against the road deck gives the roof amount: a hit at 2 gives
        // 0.75; no deck or no hit gives 0.
        float roof = _roadDeck != null && _roadDeck.Raycast(listener, System.Numerics.Vector3.UnitY, 8f, out var hit)
            ? Mathf.Clamp(1f - hit.Distance / 8f, 0f, 1f)
            : 0f;
        // Facing is the craft's orientation applied to +Z.
        var forward = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, self.Orientation);
        // The same enclosure value also sets the canyon wind bed at 0.9 of its strength.
        float canyon = AudioEnvironmentProbe.CanyonEnclosure01(listener, forward, _heightField!.Height, 14f, 14f);
        var env = AudioEnvironmentProbe.Resolve(listener, _track, roof, canyon);
        _audio.SetEnvironment(env.Kind, env.Amount01, env.Flange01, env.WallDistance);
        // The storm wind bed is timed by the wall clock rather than by the sim tick.
        _audio.SetBed(AudioCues.StormWind, WeatherAudio.WindBedGain(_race.CurrentWeather, Time.GetTicksMsec() / 1000f));
        _audio.SetBed(AudioCues.CanyonWind, canyon * 0.9f);
    }

    /// <summary>Chase camera: pulled back while grabbed, widened with speed, shaken by trauma.</summary>
    private void UpdateCamera(bool snap = false)
    {
        var state = _race.Player.State;
        var (eye, lookAt) = OnlineMain.ChaseFrame(state, ref _grabCamBlend, Dt * 1.6f);
        // Trauma decays 1.2 per second, and the shake is its square times the motion scale, so
        // trauma 0.5 gives 0.25.
        _trauma = Mathf.Max(0f, _trauma - Dt * 1.2f);
        float shake = _trauma * _trauma * _shakeScale;
        // Each jitter axis is in -0.5 to 0.5 times the shake, and the jitter moves only the look
        // target, not the eye.
        var jitter = new Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.5f, GD.Randf() - 0.5f) * shake;
        // The eye closes 18 percent of the gap per call unless snapping.
        _camera.GlobalPosition = _camera.GlobalPosition.Lerp(eye, snap ? 1f : 0.18f);
        _camera.LookAt(lookAt + jitter, Vector3.Up);
        // The divisor is at least 1, so a MaxSpeed of 0 cannot divide by zero.
        float speed01 = Mathf.Clamp(state.Velocity.Length() / Mathf.Max(1f, _race.Player.Tuning.MaxSpeed), 0f, 1f);
        // Full speed adds 10 degrees and boosting adds 6, both scaled by _shakeScale: half speed
        // while boosting adds 11, and with reduced motion the view stays at BaseFov.
        _camera.Fov = Mathf.Lerp(_camera.Fov, BaseFov + (10f * speed01 + (state.Boosting ? 6f : 0f)) * _shakeScale,
            snap ? 1f : 0.1f);
        // After a snap the interpolation is reset so the jump is not smoothed across frames.
        if (snap)
            _camera.ResetPhysicsInterpolation();
    }

    /// <summary>
    /// Trauma never exceeds 1.
    /// </summary>
    private void AddTrauma(float amount) => _trauma = Mathf.Min(1f, _trauma + amount);

    /// <summary>A short handheld buzz, when haptics are on and the device takes them.</summary>
    private static void Buzz(int milliseconds)
    {
        // _hapticsFailed is static, so after one throwing call no further vibration is attempted.
        if (_hapticsFailed || !Session.Settings.HapticsEnabled) return;
        try
        {
            Godot.Input.VibrateHandheld(milliseconds);
        }
        catch (System.Exception)
        {
            _hapticsFailed = true;
        }
    }

    private void UpdateHud()
    {
        var player = _race.Player;
        var self = player.State;
        var progress = player.Progress;
        // Speed is shown as km/h from m/s, so 25 gives 90; place is 0 in escort runs, and loop
        // tracks pass -1 as progress.
        _hud.SetStats(self.Velocity.Length() * 3.6f, _ward is null ? _race.PlayerPosition() : 0, FieldSize(),
            progress.Lap, _track.Laps, progress.ElapsedSeconds, _track.Loop ? -1f : _race.Progress01(player));
        // Speed lines show only while boosting and vanish with reduced motion.
        _hud.SetSpeedLines(self.Boosting ? _shakeScale : 0f);

        var accents = Palette.Current;
        // Minimap dots: ward 5, rivals and ghost 3, active teratorns 6 in red, and the player is
        // added last at 4.5.
        _hud.MinimapBegin();
        foreach (var entrant in _race.Entrants)
            if (!entrant.IsPlayer)
                _hud.MinimapDot(entrant.State.Position, entrant.IsWard ? accents.Highlight : accents.Rival,
                    entrant.IsWard ? 5f : 3f);
        if (_ghost is { } ghost)
            _hud.MinimapDot(ghost.Ghost.State.Position, accents.Ghost, 3f);
        foreach (var bird in _race.Teratorns)
            if (bird.Active)
                _hud.MinimapDot(bird.Position, new Color(0.95f, 0.25f, 0.2f), 6f);
        _hud.MinimapDot(self.Position, accents.Player, 4.5f);

        _hud.SetCraftGauges(player.EffectiveSurvival, self, player.Loadout, player.Tuning.BoostCapacity);
        UpdateTeratornMarker();
        UpdateLockReticle();

        long tick = _race.WorldTick;
        var weather = _track.Weather;
        // The wind gauge shows only when the weather has wind, gusts or lightning pulses;
        // otherwise it is turned off with zeros.
        if (weather != null
            && (weather.Wind.LengthSquared() > 1e-6f || weather.GustStrength > 0f || weather.LightningWindPulse > 0f))
        {
            var (windDir, strength, gust) = WorldFields.WindIndicator(weather, self.Position, tick, Dt);
            _hud.SetWind(true, windDir, strength, gust);
        }
        else
        {
            _hud.SetWind(false, System.Numerics.Vector2.Zero, 0f, 0f);
        }

        // The sea plane rides the tide each tick, and its shader time is set to sim seconds so
        // waves match the simulation.
        if (_sea != null && _track.Water is { } water)
        {
            var seaPos = _sea.Position;
            seaPos.Y = WorldFields.Tide(water, tick, Dt);
            _sea.Position = seaPos;
            (_sea.MaterialOverride as ShaderMaterial)?.SetShaderParameter("sea_time", tick * Dt);
        }
        if (_race.CurrentWeather is { } now)
        {
            _weatherRig?.Apply(now, tick, Dt);
            float storm = WorldFields.StormPhase(now, tick, Dt).Item1;
            // A lightning strike flashes and thunders only past half storm phase and never during
            // the countdown; the tick seeds the thunder.
            if (WorldFields.Lightning(now, tick, Dt).Item1 && storm > 0.5f && _phase != Phase.Countdown)
            {
                _hud.Flash(new Color(0.85f, 0.9f, 1f, 0.7f));
                _audio.PlayThunder((int)tick);
            }
        }

        // Passing null clears the debug text when debug mode is off.
        _hud.SetDebug(Session.Settings.DebugMode
            ? $"FPS {(int)Engine.GetFramesPerSecond()}\nstep {_stepMs:0.00} ms\ntick {tick}"
            : null);
    }

    /// <summary>
    /// The escort panel and its cues: the ward's health, the threat on her, the distance to the goal,
    /// and toasts when she needs help, is under attack, or passes the journey's milestones.
    /// </summary>
    private void UpdateWardHud(RaceEntrant ward)
    {
        var self = _race.Player.State;
        if (!_wardObjectiveShown)
        {
            // The objective toast shows once per run.
            _wardObjectiveShown = true;
            _toast.Show("Lead Fledge home — keep her safe.", new Color(0.7f, 0.9f, 1f));
        }

        float maxIntegrity = ward.EffectiveSurvival?.MaxIntegrity ?? 0f;
        // Integrity is a fraction of max, and a ward with a max of 0 shows as full.
        float integrity = maxIntegrity > 0f ? ward.State.Integrity / maxIntegrity : 1f;
        float threat = 0f;
        // Threat is the highest value over all birds.
        foreach (var bird in _race.Teratorns)
            threat = Mathf.Max(threat,
                EscortRules.WardThreat(in bird, self.Position, ward.State.Position, ward.State.Integrity, maxIntegrity));
        float objective = 0f;
        // The objective is the ground-plane distance from the ward to the last waypoint, or 0 when
        // there are none.
        if (_track.Waypoints.Count > 0)
        {
            var toEnd = ward.State.Position - _track.Waypoints[^1];
            toEnd.Y = 0f;
            objective = toEnd.Length();
        }
        _hud.SetWardPanel(true, integrity, threat, objective);

        // The help and attack toasts fire only on the tick their condition turns on, with attack
        // meaning threat above 0.75.
        bool needsHelp = EscortRules.WardNeedsHelp(self.Position, ward);
        if (needsHelp && !_wardHelpCued)
        {
            _audio.PlayOneShot(AudioCues.Hazard);
            _toast.Show("Fledge needs you!", new Color(1f, 0.65f, 0.25f));
        }
        _wardHelpCued = needsHelp;

        bool underAttack = threat > 0.75f;
        if (underAttack && !_wardUnderAttackCued)
        {
            _audio.PlayOneShot(AudioCues.Hazard);
            _toast.Show("They're diving on Fledge!", new Color(1f, 0.4f, 0.2f));
        }
        _wardUnderAttackCued = underAttack;

        // The mid-run nudges: halfway once and the home stretch once.
        float journey = _race.Progress01(ward);
        // The helper reads and advances _wardMilestone from the ward's journey fraction.
        OnlineMain.NudgeEscort(_toast, ref _wardMilestone, journey);
    }
}
