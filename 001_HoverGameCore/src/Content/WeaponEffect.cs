namespace HoverGame.Core.Content;

/// <summary>
/// Resolved RC weapon behaviour, derived from a <c>PartKind.Weapon</c> <see cref="Part"/>. Non-weapon parts yield null from
/// <see cref="Content.ContentCatalogHelpers.ResolveWeapon"/>, keeping the brick→behaviour contract in one place. Wave 1B's <c>FireResolver</c> simulates fire.
/// </summary>
/// <param name="Range">World units; 0 is self-targeting (the Shield pulse).</param>
/// <param name="ConeDegrees">Forward cone; ignored when <paramref name="Range"/> is 0.</param>
/// <param name="Impulse">Velocity impulse along the shooter's facing on hit.</param>
/// <param name="Cooldown">Seconds between successive fires.</param>
/// <param name="Damage">Integrity damage dealt on hit (positive); 0 for non-damaging weapons.</param>
/// <param name="Ammo">Finite-magazine shots before reload, or -1 for infinite.</param>
public sealed record WeaponEffect(float Range, float ConeDegrees, float Impulse, float Cooldown, float Damage, int Ammo = -1);
