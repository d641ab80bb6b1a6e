using Godot;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// <summary>
/// One-time, cheap heuristic (no benchmark) that picks a sane default VFX-quality level for the device, once. Gated by
/// the <c>QualityAutoSet</c> setting so it never fires again and never overwrites an explicit choice. Mobile,
/// software rasteriser, or the Compatibility renderer → <see cref="VfxQuality.Low"/>; otherwise
/// <see cref="VfxQuality.High"/>. Persisted via <see cref="Session.SaveSettings"/>.
/// </summary>
public static class GraphicsProbe
{
    public static void EnsureQualityDefault()
    {
        if (Session.Settings.QualityAutoSet) return;
        var q = DetectWeakGpu() ? VfxQuality.Low : VfxQuality.High;
        Session.Settings = Session.Settings with { VfxQuality = q, QualityAutoSet = true };
        Session.SaveSettings();
        GD.Print($"[GraphicsProbe] auto-set VFX quality = {q} (adapter: {AdapterName()})");
    }

    private static bool DetectWeakGpu()
    {
        string adapter = AdapterName().ToLowerInvariant();
        if (adapter.Contains("llvmpipe") || adapter.Contains("swiftshader") || adapter.Contains("software")) return true; // software raster
        if (adapter.Contains("mali") || adapter.Contains("adreno") || adapter.Contains("powervr")
            || (adapter.Contains("apple") && adapter.Contains("a1"))) return true;                                          // mobile GPU
        string renderer = (string)ProjectSettings.GetSetting("rendering/renderer/rendering_method", "");
        if (renderer.Contains("gl_compatibility")) return true;                                                             // Compatibility: weakest target
        return DisplayServer.IsTouchscreenAvailable() && (string)ProjectSettings.GetSetting("rendering/renderer/rendering_method.mobile", "") != "";
    }

    private static string AdapterName()
    {
        try { return RenderingServer.GetVideoAdapterName() ?? ""; }
        catch { return ""; }
    }
}
