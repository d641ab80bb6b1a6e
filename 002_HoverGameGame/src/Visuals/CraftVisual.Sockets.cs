/*
 * Gives the CraftVisual partial class a private enum of fastening kinds and a static table of
 * mount-point names, kept as string constants so code in the class can use one spelling for each
 * name.
 */
using Godot;
using Content = HoverGame.Core.Content;

namespace HoverGame.Game.Visuals;

public partial class CraftVisual : Node3D
{
    // How a socketed part is fastened to the body.
    private enum SocketHardware
    {
        /// <summary>
        /// As the zero value, None is what an unassigned SocketHardware field or a
        /// default(SocketHardware) holds.
        /// </summary>
        None = 0,
        Clamp = 1,
        Flange = 2,
        Recessed = 3,
    }

    // Named mount points on the craft.
    private static class Sockets
    {
        public const string Weapon = "weapon_0";
        public const string Launcher = "launcher_0";
        public const string ShieldMast = "shield_mast";
        public const string DispenserRear = "dispenser_rear";
        public const string PerfIntake = "perf_intake";
        public const string PerfFin = "perf_fin";
        public const string PerfCone = "perf_cone";
        public const string PerfExhaust = "perf_exhaust";
        public const string Engine = "engine_0";
        public const string Branding = "branding";
        public const string Headlight = "headlight";
        public const string CouplingForeL = "coupling_fore_l";
        public const string CouplingForeR = "coupling_fore_r";
        public const string CouplingAftL = "coupling_aft_l";
        public const string CouplingAftR = "coupling_aft_r";
        public const string CouplingSpark = "coupling_spark";
        public const string BoostEmitter = "boost_emitter";
        public const string Downwash = "downwash";
        /// <summary>
        /// Unlike its neighbours, the constant's name differs from its value: any lookup sees
        /// "plume", not "plume_offset".
        /// </summary>
        public const string PlumeOffset = "plume";
        public const string Underglow = "underglow";
    }
}
