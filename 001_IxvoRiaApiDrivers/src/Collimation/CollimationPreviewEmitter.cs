using IxvoRia.Analysis;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Bridges a completed <see cref="DonutAnalysis"/> + raw pixels into a
/// shareable <see cref="CollimationFramePreview"/> and emits it via the hook.
/// </summary>
public static class CollimationPreviewEmitter
{
    /// <summary>
    /// Renders the preview. Best-effort: a preview failure is logged and
    /// swallowed so it can never break the measurement itself.
    /// </summary>
    public static void Emit(DonutAnalysis analysis, ushort[] px, int w, int h, Action<CollimationFramePreview>? onPreview, ILogger log, bool autoCenter = false)
    {
        // Without a consumer nothing is rendered, so the pixel work is skipped entirely.
        if (onPreview == null) return;
        try
        {
            var image = CollimationPreviewRenderer.Render(px, w, h, 720);
            // Inspector: the actual analysis crop of the chosen star plus its
            // candidate boxes remapped onto the full frame.
            CollimationPreview? crop = null;
            // The plain crop exists only when a crop target was picked; otherwise the inspector
            // gets a null crop.
            if (analysis.CropTarget is { } ct)
                crop = CollimationPreviewRenderer.RenderRegion(px, w, h, ct.X, ct.Y, ct.W, ct.H, 480);
            // Boxes are stored as fractions of the full frame, so a 100-pixel-wide box on a
            // 4000-pixel frame has width 0.025 whatever size the preview is drawn at.
            var boxes = analysis.Candidates.Select(c => new CollimationPreviewBox(
                (double)c.X / w, (double)c.Y / h, (double)c.W / w, (double)c.H / h,
                Chosen: c == analysis.Chosen, c.Valid, Evaluated: c == analysis.CropTarget, Reason: c.RejectReason)).ToList();
            // Expected-zone marker: nominal R_out = 0.15·min of the tile,
            // scaled down to a third when auto-centering.
            var r = 0.15 * Math.Min(w, h) * (autoCenter ? 1.0 / 3 : 1.0);
            // The zone is centred on the frame: for a 1000×800 frame r = 120, giving a box at
            // (0.38, 0.35) with size 0.24×0.3.
            var zone = new CollimationPreviewZone((w / 2.0 - r) / w, (h / 2.0 - r) / h, 2 * r / w, 2 * r / h);
            // Stretched crop: the chosen star's own analysis window with ITS
            // black/white levels applied — so the viewer shows both bright rings
            // and the faint inner disk. Stays null when nothing was chosen.
            var stretchedCrop = analysis.CropTarget is { Break: { } cb } tgt
                ? CollimationPreviewRenderer.RenderRegionStretched(px, w, h, tgt.X, tgt.Y, tgt.W, tgt.H,
                    cb.FaintPeak + 0.02 * Math.Max(1, cb.BrightPeak - cb.FaintPeak), cb.BrightPeak, 480)
                : null;
            // Fitted outer/inner circles mapped onto the crop image's own frame.
            CollimationStarFitOverlay? fitOverlay = null;
            if (analysis.CropTarget is { Fit: { } f } tgtF)
            {
                // The overlay must use the same padded, clamped bounds as the crop image, or the
                // circles would shift near frame edges.
                var (cx0, cy0, cw0, ch0) = CollimationPreviewRenderer.CropBounds(w, h, tgtF.X, tgtF.Y, tgtF.W, tgtF.H);
                // X values are divided by the crop width and Y values by its height, so on a
                // non-square crop one radius gives two different normalised radii.
                fitOverlay = new CollimationStarFitOverlay(
                    (f.OuterCx - cx0) / cw0, (f.OuterCy - cy0) / ch0, f.OuterR / cw0, f.OuterR / ch0,
                    (f.InnerCx - cx0) / cw0, (f.InnerCy - cy0) / ch0, f.InnerR / cw0, f.InnerR / ch0);
            }
            // The raw pixel array goes out as it is, so the consumer must not change it while this
            // call is still in use.
            onPreview(new CollimationFramePreview(image, crop, boxes, zone, stretchedCrop, analysis.FieldLines, fitOverlay, px, w, h));
        }
        catch (Exception ex)
        {
            // Any render fault ends up here, including a pixel/dimension mismatch from Render.
            log.LogDebug(ex, "Collimation preview render failed (non-fatal)");
        }
    }
}
