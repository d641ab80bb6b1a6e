namespace HoverGame.Core.Audio;

/// <summary>
/// Signal features measured from synthesized engine audio, for the audio tests: the
/// fundamental, the spectral centroid, the noise ratio and the pulse rate and depth.
/// </summary>
public readonly record struct AudioFeatures(float FundamentalHz, float Centroid, float NoiseRatio, float PulseHz, float PulseDepth);
