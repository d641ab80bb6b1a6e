using System.Numerics;

namespace HoverGame.Core.Racing;

/// What one live hazard field does.
public enum HazardKind : byte { Smoke, Mine, Emp, Vortex, TeratornDeterrent }
