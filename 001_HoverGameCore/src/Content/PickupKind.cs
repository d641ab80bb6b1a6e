/*
 * Three pickup kinds, numbered 0 to 2, so an unset value is Boost.
 */
namespace HoverGame.Core.Content;

public enum PickupKind { Boost, Shield, Artifact }
