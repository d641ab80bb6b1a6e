namespace HoverGame.Core.Content;

/// The four fixed speed classes.
public enum SpeedClass { Cruise, Standard, Pro, Expert }
