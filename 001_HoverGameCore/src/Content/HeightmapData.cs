/*
 * Holds grid size, spacing, origin and heights as init-only values; nothing here checks that the
 * Samples length matches Width and Depth.
 */
using System;

namespace HoverGame.Core.Content
{
    public sealed record HeightmapData
    {
        public int Width { get; init; }
        public int Depth { get; init; }
        public float Spacing { get; init; } = 1f;
        public float OriginX { get; init; }
        public float OriginZ { get; init; }

        /// <summary>
        /// Defaults to an empty array, so an instance that never sets Samples holds no heights
        /// rather than null.
        /// </summary>
        public float[] Samples { get; init; } = Array.Empty<float>();
    }
}
