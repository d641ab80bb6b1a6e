/*
 * Eight hazard types stored in a byte, with explicit numbers 0 to 7.
 */
namespace HoverGame.Core.Content;

public enum TrackHazardType : byte
{
    Rockfall = 0,
    Geyser = 1,
    IcePatch = 2,
    Crumble = 3,
    CrossJet = 4,
    Volcano = 5,
    LavaZone = 6,
    Magnet = 7,
}
