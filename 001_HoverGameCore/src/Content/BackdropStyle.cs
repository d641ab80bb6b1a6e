/*
 * Three backdrop styles; None comes last, so an unset value reads as Ring.
 */
namespace HoverGame.Core.Content;

public enum BackdropStyle { Ring, Coast, None }
