/*
 * Holds the field state for one part of the partial Main node: the camera with its shake values,
 * optional HUD, toast, audio and touch-menu references, run phase timers and flags, previous-frame
 * copies of simulation values, idle tracking, and a restart confirmation dialog.
 */
using Godot;
using GCamera = Godot.Camera3D;
using GColor = Godot.Color;
using GInput = Godot.Input;
using HoverGame.Core;
using HoverGame.Core.Crafts;
using HoverGame.Core.Entities;
using HoverGame.Core.Net;
using HoverGame.Core.Sim;
using HoverGame.Game.Adapters;
using HoverGame.Game.Ui;
using HoverGame.Game.Visuals;
using GBasis = Godot.Basis;
using GQuat = Godot.Quaternion;
using GTime = Godot.Time;
using GVector3 = Godot.Vector3;

namespace HoverGame.Game;

public partial class Main : Node3D
{
    private GCamera? _camera;

    // ---- camera shake ----
    private float _trauma;
    private float _shakeScale;
    private float _grabCamBlend;

    private Hud? _hud;
    private Toast? _toast;
    private GodotAudio? _audio;
    private TouchRaceMenu? _touchMenu;

    // ---- run phasing ----
    private Phase _phase = Phase.Lobby;
    private float _countdown;
    private float _goHold;
    private float _postRaceAmbient;
    private bool _paused;
    private string _resultNote = "";
    private bool _customConfig;

    // ---- per-frame diffing (sim state → FX cues) ----
    private int _prevCheckpoint;
    private int _prevRespawns;
    private bool _prevBoost;
    private bool _prevInHazard;
    private bool _prevCollided;
    private bool _prevDisabled;
    private bool _finishCued;
    private float _engineThrottle;

    private float _idleSeconds;
    private bool _idleQuipped;

    /// <summary>
    /// Starts as NaN rather than zero, so it holds no real number until one is assigned, and every
    /// ordered comparison against it is false until then.
    /// </summary>
    private double _stepMs = double.NaN;

    private ConfirmationDialog? _restartConfirm;
}
