using System.Numerics;

namespace HoverGame.Core.Racing;

/// `Default` is the track's own value; the rest are this race's overrides.
public enum WeatherChoice { Default, Clear, Overcast, Storm, Fog, Superstorm, Random }

public enum TimeOfDay { Default, Dawn, Noon, Dusk, Night, Random }

public enum TrackDirection { Forward, Reverse }
