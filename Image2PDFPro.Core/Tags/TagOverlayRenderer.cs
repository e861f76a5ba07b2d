/*
 * Draws a tag overlay onto a MagickImage in place, all driven by a TagPreset: up to two logos, a
 * divider line, one or two text lines, and a decorative border with an optional caption. Apply is
 * the entry point. It derives a safe margin from the image size, then runs the logo, divider, text
 * and border steps in a fixed order, so each later layer paints over the earlier ones. Line widths
 * and font sizes scale with the image width against a 1920-pixel reference, and preset numbers are
 * clamped or floored before use rather than rejected. RenderPreviewAsync runs the same Apply on a
 * fixed 960×560 canvas and returns WebP bytes. A logo whose file cannot be found throws
 * TagAssetMissingException, while unparseable colors fall back to defaults.
 */
using Image2PDFPro.Core.Models;
using ImageMagick;
using ImageMagick.Drawing;

namespace Image2PDFPro.Core.Tags;

/// <summary>
/// Has no fields. Apply and RenderPreviewAsync are the public members, and every helper is static
/// and works only on the image and preset passed in.
/// </summary>
public sealed class TagOverlayRenderer
{
    /// <summary>
    /// Draws the logo, secondary logo, divider, text and border, in that order, so the border lies
    /// on top of anything it overlaps. Throws TagAssetMissingException when a logo is requested but
    /// its file cannot be found.
    /// </summary>
    public void Apply(MagickImage image, TagPreset preset)
    {
        // A null preset or a disabled one leaves the image untouched.
        if (preset is null || !preset.OverallEnabled)
        {
            return;
        }

        double width = image.Width;
        double height = image.Height;
        // The one safe-margin percent is applied to each axis separately, so the margins differ on
        // non-square images. For example, at 1920×1080 with 3 percent, safeX is 57.6 and safeY is
        // 32.4.
        double safeX = width * ClampPercent(preset.SafeMarginPercent) / 100d;
        double safeY = height * ClampPercent(preset.SafeMarginPercent) / 100d;
        // The primary logo is attempted when either the file name or the path is filled in.
        // ApplyLogo reads only LogoPath, so a preset with a file name and no existing path makes
        // Apply throw.
        if (!string.IsNullOrWhiteSpace(preset.LogoFileName) || !string.IsNullOrWhiteSpace(preset.LogoPath))
        {
            ApplyLogo(image, preset, TagLogoSlot.Primary, width, height, safeX, safeY);
        }

        // The secondary logo needs its own enable flag as well as a name or path; the primary logo
        // has no such flag.
        if (preset.SecondaryLogoEnabled &&
            (!string.IsNullOrWhiteSpace(preset.SecondaryLogoFileName) ||
             !string.IsNullOrWhiteSpace(preset.SecondaryLogoPath)))
        {
            ApplyLogo(image, preset, TagLogoSlot.Secondary, width, height, safeX, safeY);
        }

        if (preset.ShowDividerLine)
        {
            ApplyDivider(image, preset, width, height, safeX);
        }

        // Called unconditionally, because ApplyText returns early by itself when text is off or
        // both lines are blank.
        ApplyText(image, preset, width, height, safeX, safeY);
        if (preset.ShowBorder)
        {
            ApplyBorder(image, preset, width, height);
        }
    }

    /// <summary>
    /// Runs the render on the thread pool. Exceptions from Apply, such as a missing logo, surface
    /// through the returned task.
    /// </summary>
    public async Task<byte[]> RenderPreviewAsync(TagPreset preset, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            // The token is checked once here and is also handed to Task.Run, so cancellation takes
            // effect only before drawing starts, not during it.
            cancellationToken.ThrowIfCancellationRequested();
            // A fixed 960×560 canvas with four filled rectangles gives the overlay a background.
            // At this width the scale factor for text, divider and border is 960 / 1920 = 0.5.
            using var sample = new MagickImage(new MagickColor("#566273"), 960, 560);
            new Drawables()
                .FillColor(new MagickColor("#657285"))
                .StrokeColor(MagickColors.Transparent)
                .Rectangle(40, 45, 530, 360)
                .FillColor(new MagickColor("#3F4A5B"))
                .Rectangle(555, 45, 920, 360)
                .FillColor(new MagickColor("#7C8797"))
                .Rectangle(70, 80, 500, 330)
                .FillColor(new MagickColor("#4B5667"))
                .Rectangle(585, 80, 890, 330)
                .Draw(sample);
            Apply(sample, preset);
            // Encoded as WebP at quality 88; the image is disposed after ToByteArray returns.
            sample.Format = MagickFormat.WebP;
            sample.Quality = 88;
            return sample.ToByteArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Resolves the slot's own path, size and placement fields, fits the logo inside a box given as
    /// percentages of the canvas, and composites it at an anchor position inset from the edges.
    /// </summary>
    private static void ApplyLogo(
        MagickImage image,
        TagPreset preset,
        TagLogoSlot slot,
        double width,
        double height,
        double safeX,
        double safeY)
    {
        string? sourcePath = slot == TagLogoSlot.Primary
            ? preset.LogoPath
            : preset.SecondaryLogoPath;
        // Checked before loading, so a missing asset surfaces as TagAssetMissingException carrying
        // the preset and slot, not as a decoding error.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new TagAssetMissingException("Tag asset is missing.", preset, slot);
        }

        using var logo = new MagickImage(sourcePath);
        // Applies the file's orientation metadata first, so the Width and Height used for scaling
        // belong to the upright logo.
        logo.AutoOrient();
        double widthPercent = slot == TagLogoSlot.Primary
            ? preset.LogoWidthPercent
            : preset.SecondaryLogoWidthPercent;
        double heightPercent = slot == TagLogoSlot.Primary
            ? preset.LogoMaxHeightPercent
            : preset.SecondaryLogoMaxHeightPercent;
        TagPosition position = slot == TagLogoSlot.Primary
            ? preset.LogoPosition
            : preset.SecondaryLogoPosition;
        double horizontalPercent = slot == TagLogoSlot.Primary
            ? preset.LeftMarginPercent
            : preset.SecondaryLogoLeftMarginPercent;
        double verticalPercent = slot == TagLogoSlot.Primary
            ? preset.TopMarginPercent
            : preset.SecondaryLogoTopMarginPercent;
        // Both percents are clamped to 1..80, and each target size is at least one pixel.
        double targetWidth = Math.Max(1, width * Math.Clamp(widthPercent, 1, 80) / 100d);
        double targetHeight = Math.Max(1, height * Math.Clamp(heightPercent, 1, 80) / 100d);
        // Taking the smaller ratio fits the logo inside the box while keeping its aspect ratio,
        // and small logos are enlarged too. Example: a 1920×1080 canvas with 20 percent width and
        // 10 percent height gives a 384×108 box; an 800×400 logo gets min(0.48, 0.27) = 0.27 and
        // becomes 216×108.
        double scale = Math.Min(targetWidth / logo.Width, targetHeight / logo.Height);
        // Resizing is skipped when the scale is within 0.001 of 1, since the resample would hardly
        // change the size.
        if (Math.Abs(scale - 1d) > 0.001)
        {
            logo.Resize(
                (uint)Math.Max(1, Math.Round(logo.Width * scale)),
                (uint)Math.Max(1, Math.Round(logo.Height * scale)));
        }

        // The inset is the shared safe margin plus the slot's own margin, clamped to 0..30
        // percent. Centered positions ignore insetX.
        double insetX = safeX + width * Math.Clamp(horizontalPercent, 0, 30) / 100d;
        double insetY = safeY + height * Math.Clamp(verticalPercent, 0, 30) / 100d;
        (double x, double y) = Position(position, width, height, logo.Width, logo.Height, insetX, insetY);
        // x and y give the logo's top-left corner; they are rounded to whole pixels and the logo
        // is blended over the image using its alpha.
        image.Composite(logo, (int)Math.Round(x), (int)Math.Round(y), CompositeOperator.Over);
    }

    /// <summary>
    /// Draws one horizontal line across the image at a height given in percent, with equal margins
    /// at both ends.
    /// </summary>
    private static void ApplyDivider(MagickImage image, TagPreset preset, double width, double height, double safeX)
    {
        // Clamped to 5..95 percent. ApplyText repeats this exact calculation to place bottom text
        // under the line.
        double y = height * Math.Clamp(preset.DividerPositionPercent, 5, 95) / 100d;
        // The end margin is never smaller than safeX. Both are capped at 40 percent, so the line
        // always spans at least 20 percent of the width.
        double margin = Math.Max(safeX, width * Math.Clamp(preset.DividerMarginPercent, 0, 40) / 100d);
        // Thickness scales with width against 1920, with the factor clamped to 0.5..6; a 3840-wide
        // image turns a thickness of 2 into 4. The preset thickness itself is only floored at one
        // pixel, not clamped.
        double baseScale = Math.Clamp(width / 1920d, 0.5, 6);
        var color = ParseColor(preset.DividerColor, MagickColors.White);
        new Drawables()
            .FillColor(MagickColors.Transparent)
            .StrokeColor(color)
            .StrokeWidth(Math.Max(1, preset.DividerThickness * baseScale))
            .Line(margin, y, width - margin, y)
            .Draw(image);
    }

    /// <summary>
    /// Places up to two text lines, main above secondary, sharing one x and one alignment. It
    /// computes baselines from the font sizes, then shifts both lines together to stay inside the
    /// image.
    /// </summary>
    private static void ApplyText(
        MagickImage image,
        TagPreset preset,
        double width,
        double height,
        double safeX,
        double safeY)
    {
        // TextEnabled gates both lines. A line with blank text is skipped, and the other line
        // takes its place.
        bool hasMainText = preset.TextEnabled &&
                           !string.IsNullOrWhiteSpace(preset.MainText);
        bool hasSecondaryText = preset.TextEnabled &&
                                !string.IsNullOrWhiteSpace(preset.SecondaryText);
        if (!hasMainText && !hasSecondaryText)
        {
            return;
        }

        // Fonts scale like the divider but with a lower floor of 0.45. The final Max keeps sizes
        // at least 8 and 7 points however small the image is.
        double baseScale = Math.Clamp(width / 1920d, 0.45, 6);
        double mainFontSize = Math.Max(8, Math.Clamp(preset.FontSize, 8, 200) * baseScale);
        double secondaryFontSize = Math.Max(7, Math.Clamp(preset.SecondaryFontSize, 7, 200) * baseScale);
        // primaryMetric is the size of whichever line is drawn first: the main line when present.
        double primaryMetric = hasMainText ? mainFontSize : secondaryFontSize;
        // Baseline-to-baseline distance when both lines exist. At 48 and 28 points it is max(55.2,
        // 29.4) = 55.2.
        double lineGap = hasMainText && hasSecondaryText
            ? Math.Max(mainFontSize * 1.15, secondaryFontSize * 1.05)
            : 0;
        double secondaryTextMetric = hasSecondaryText ? secondaryFontSize : 0;
        // Only the three bottom positions count as bottom; every other position is laid out from
        // the top.
        bool bottom = preset.TextPosition is
            TagPosition.BottomCenter or TagPosition.BottomLeft or TagPosition.BottomRight;
        // Y values are baselines. With a divider, bottom text starts 1.35 font sizes below the
        // line. Otherwise the bottom safe edge is reduced by the room below the last baseline
        // (0.35 of that line's size) plus any line gap. Top text sits 1.2 font sizes below safeY.
        // Example at 1920×1080, safeY 32.4, sizes 48 and 28, no divider: mainY = 1080 − 32.4 −
        // (9.8 + 55.2) = 982.6, and secondaryY = 1037.8.
        double mainY = bottom
            ? preset.ShowDividerLine
                ? (height * Math.Clamp(preset.DividerPositionPercent, 5, 95) / 100d) + (primaryMetric * 1.35)
                : height - safeY - (hasSecondaryText
                    ? (secondaryTextMetric * 0.35) + lineGap
                    : (primaryMetric * 0.35))
            : safeY + (primaryMetric * 1.2);
        double secondaryY = hasMainText ? mainY + lineGap : mainY;
        // Bottom of the text block, again allowing 0.35 of the last line's size below its
        // baseline. In the example, 1037.8 + 9.8 = 1047.6, exactly the bottom limit, so no shift
        // follows.
        double lastTextY = hasSecondaryText
            ? secondaryY + (secondaryTextMetric * 0.35)
            : mainY + (mainFontSize * 0.35);
        double bottomLimit = height - safeY;
        // Text pushed below the safe edge, for example by a low divider, is moved up as a block so
        // the line gap is kept.
        if (lastTextY > bottomLimit)
        {
            double shift = lastTextY - bottomLimit;
            mainY -= shift;
            secondaryY -= shift;
        }

        // The top check runs after the bottom one, so it wins when the block fits neither. It
        // keeps the first baseline at least one font size from the top edge and ignores safeY.
        double topLimit = primaryMetric;
        if (mainY < topLimit)
        {
            double shift = topLimit - mainY;
            mainY += shift;
            secondaryY += shift;
        }

        // Maps the preset alignment to ImageMagick's; anything other than Left or Right becomes
        // Center.
        TextAlignment alignment = preset.TextAlignment switch
        {
            TagTextAlignment.Left => TextAlignment.Left,
            TagTextAlignment.Right => TextAlignment.Right,
            _ => TextAlignment.Center
        };
        double textX = alignment switch
        {
            TextAlignment.Left => safeX,
            TextAlignment.Right => width - safeX,
            _ => width / 2d
        };
        // The six named positions override the alignment chosen above, so TextAlignment takes
        // effect only for a TextPosition outside these six.
        if (preset.TextPosition is TagPosition.TopLeft or TagPosition.BottomLeft)
        {
            alignment = TextAlignment.Left;
            textX = safeX;
        }

        if (preset.TextPosition is TagPosition.TopRight or TagPosition.BottomRight)
        {
            alignment = TextAlignment.Right;
            textX = width - safeX;
        }

        if (preset.TextPosition is TagPosition.TopCenter or TagPosition.BottomCenter)
        {
            alignment = TextAlignment.Center;
            textX = width / 2d;
        }

        // A missing or unparseable TextColor falls back to white; both lines share this color and
        // x.
        var color = ParseColor(preset.TextColor, MagickColors.White);
        if (hasMainText)
        {
            // hasMainText has already ruled out null or blank text before Trim is called.
            CreateTextDrawables(preset, mainFontSize, color, alignment)
                .Text(textX, mainY, preset.MainText.Trim())
                .Draw(image);
        }

        if (hasSecondaryText)
        {
            CreateTextDrawables(preset, secondaryFontSize, color, alignment)
                .Text(textX, secondaryY, preset.SecondaryText.Trim())
                .Draw(image);
        }
    }

    /// <summary>
    /// Computes a frame rectangle inset from the edges and draws the chosen style from the frame,
    /// corner, tick and diamond helpers. The caption is drawn afterwards.
    /// </summary>
    private static void ApplyBorder(MagickImage image, TagPreset preset, double width, double height)
    {
        double scale = Math.Clamp(width / 1920d, 0.45, 6);
        // Thickness is clamped to 0.5..20, scaled by width over 1920 (clamped to 0.45..6), and
        // floored at one pixel.
        double thickness = Math.Max(1.0, Math.Clamp(preset.BorderThickness, 0.5, 20) * scale);
        double insetPercent = Math.Clamp(preset.BorderInsetPercent, 1, 20);
        // Each inset is the larger of four thicknesses and the inset percent of that axis, then
        // capped at 22 percent of the axis. The cap comes last, so it wins. Example at 1920×1080
        // with 4 percent and thickness 2: insetX = 76.8 and insetY = 43.2.
        double insetX = Math.Max(thickness * 4, width * insetPercent / 100d);
        double insetY = Math.Max(thickness * 4, height * insetPercent / 100d);
        insetX = Math.Min(insetX, width * 0.22);
        insetY = Math.Min(insetY, height * 0.22);
        double x1 = insetX;
        double y1 = insetY;
        double x2 = width - insetX;
        double y2 = height - insetY;
        // Spacing between nested shapes: at least 2.5 thicknesses and at least 0.6 percent of the
        // shorter side. In the example that is max(5, 6.48) = 6.48; inner rectangles step in by
        // multiples of it.
        double offset = Math.Max(thickness * 2.5, Math.Min(width, height) * 0.006);
        var main = ParseColor(preset.BorderColor, MagickColors.White);
        // When BorderAccentColor is blank or invalid, the accent falls back to a fixed color,
        // where the other colors fall back to white.
        var accent = ParseColor(preset.BorderAccentColor, new MagickColor("#D4AF37"));

        // Each case layers helper calls in order, with later strokes painting over earlier ones.
        // Secondary strokes use Math.Max(1, ...) so scaled-down lines stay at least one pixel
        // wide. A style not listed draws no frame, but the caption is still drawn.
        switch (preset.BorderStyle)
        {
            case TagBorderStyle.ClassicSingle:
                DrawFrame(image, x1, y1, x2, y2, main, thickness);
                break;
            case TagBorderStyle.ElegantDouble:
                DrawFrame(image, x1, y1, x2, y2, main, thickness);
                DrawFrame(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, accent, Math.Max(1, thickness * 0.55));
                break;
            case TagBorderStyle.TripleFrame:
                DrawFrame(image, x1, y1, x2, y2, accent, Math.Max(1, thickness * 0.55));
                DrawFrame(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, main, thickness);
                DrawFrame(image, x1 + offset * 2, y1 + offset * 2, x2 - offset * 2, y2 - offset * 2, accent, Math.Max(1, thickness * 0.55));
                break;
            case TagBorderStyle.ModernCorners:
                DrawCorners(image, x1, y1, x2, y2, Math.Min(width, height) * 0.12, main, thickness);
                DrawCorners(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, Math.Min(width, height) * 0.055, accent, Math.Max(1, thickness * 0.6));
                break;
            case TagBorderStyle.ArtDeco:
                DrawFrame(image, x1, y1, x2, y2, main, thickness);
                DrawFrame(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, accent, Math.Max(1, thickness * 0.55));
                DrawMidpointOrnaments(image, x1, y1, x2, y2, offset * 2.2, main, thickness);
                break;
            case TagBorderStyle.FilmStrip:
                DrawFrame(image, x1, y1, x2, y2, main, thickness);
                // A count of 16 gives 15 ticks along the top and bottom and 7 along each side.
                DrawEdgeTicks(image, x1, y1, x2, y2, offset * 1.4, accent, Math.Max(1, thickness * 0.75), 16);
                break;
            case TagBorderStyle.GalleryMat:
                DrawFrame(image, x1, y1, x2, y2, accent, thickness * 4);
                DrawFrame(image, x1 + offset * 1.5, y1 + offset * 1.5, x2 - offset * 1.5, y2 - offset * 1.5, main, Math.Max(1, thickness * 0.7));
                break;
            case TagBorderStyle.BlueprintGrid:
                DrawFrame(image, x1, y1, x2, y2, main, thickness);
                DrawFrame(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, accent, Math.Max(1, thickness * 0.5));
                DrawGridMarks(image, x1, y1, x2, y2, offset * 1.8, accent, Math.Max(1, thickness * 0.55));
                break;
            case TagBorderStyle.DiamondCorners:
                DrawFrame(image, x1, y1, x2, y2, main, thickness);
                DrawCornerDiamonds(image, x1, y1, x2, y2, offset * 1.7, accent, Math.Max(1, thickness * 0.75));
                break;
            case TagBorderStyle.BracketFrame:
                DrawCorners(image, x1, y1, x2, y2, Math.Min(width, height) * 0.2, main, thickness * 1.25);
                DrawCorners(image, x1 + offset * 1.2, y1 + offset * 1.2, x2 - offset * 1.2, y2 - offset * 1.2, Math.Min(width, height) * 0.08, accent, Math.Max(1, thickness * 0.55));
                break;
            case TagBorderStyle.MinimalInset:
                DrawFrame(image, x1 + offset * 2, y1 + offset * 2, x2 - offset * 2, y2 - offset * 2, main, Math.Max(1, thickness * 0.65));
                break;
            case TagBorderStyle.RibbonEdges:
                DrawRibbonEdges(image, x1, y1, x2, y2, offset * 1.5, main, accent, thickness);
                break;
            case TagBorderStyle.TechCircuit:
                DrawCorners(image, x1, y1, x2, y2, Math.Min(width, height) * 0.14, main, thickness);
                DrawCircuitMarks(image, x1, y1, x2, y2, offset * 2, accent, Math.Max(1, thickness * 0.7));
                break;
            case TagBorderStyle.Heritage:
                DrawFrame(image, x1, y1, x2, y2, accent, Math.Max(1, thickness * 0.55));
                DrawFrame(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, main, thickness * 1.2);
                DrawCornerDiamonds(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, offset * 1.35, accent, Math.Max(1, thickness * 0.65));
                break;
            case TagBorderStyle.StudioMarks:
                DrawFrame(image, x1 + offset, y1 + offset, x2 - offset, y2 - offset, main, Math.Max(1, thickness * 0.6));
                DrawCropMarks(image, x1, y1, x2, y2, offset * 3, accent, thickness);
                DrawCenterMarks(image, x1, y1, x2, y2, offset * 1.8, main, Math.Max(1, thickness * 0.7));
                break;
        }

        // Receives the clamped insets, so the caption is placed in the band between the frame and
        // the image edge.
        ApplyBorderText(image, preset, width, height, insetX, insetY, scale);
    }

    /// <summary>
    /// Draws BorderText centered in the top or bottom band. For the vertical positions it renders
    /// the text onto a separate strip, rotates it, and composites it centered in the left or right
    /// band.
    /// </summary>
    private static void ApplyBorderText(
        MagickImage image,
        TagPreset preset,
        double width,
        double height,
        double insetX,
        double insetY,
        double scale)
    {
        if (string.IsNullOrWhiteSpace(preset.BorderText))
        {
            return;
        }

        string text = preset.BorderText.Trim();
        // Size is clamped to 7..120 and scaled like the border. The caption's own bold flag
        // overrides the preset's Bold setting.
        double fontSize = Math.Max(7, Math.Clamp(preset.BorderTextFontSize, 7, 120) * scale);
        var color = ParseColor(preset.BorderTextColor, MagickColors.White);
        if (preset.BorderTextPosition is TagBorderTextPosition.TopHorizontal or TagBorderTextPosition.BottomHorizontal)
        {
            // The top baseline sits partway down the top band but never closer than one font size
            // to the edge. The bottom baseline stays at least 0.3 font sizes above the bottom
            // edge. Example with insetY 43.2 and size 24: top = max(24, 25.06 + 7.2) = 32.26,
            // bottom = 1080 − max(7.2, 12.1) = 1067.9.
            double baseline = preset.BorderTextPosition == TagBorderTextPosition.TopHorizontal
                ? Math.Max(fontSize, insetY * 0.58 + fontSize * 0.30)
                : height - Math.Max(fontSize * 0.3, insetY * 0.28);
            CreateTextDrawables(
                preset,
                fontSize,
                color,
                TextAlignment.Center,
                preset.BorderTextBold)
                .Text(width / 2d, baseline, text)
                .Draw(image);
            return;
        }

        // The strip is as long as the frame's vertical span (height minus both insets) and 2.1
        // font sizes tall, with the baseline at 1.35 sizes. Both dimensions are at least one
        // pixel.
        uint sourceWidth = (uint)Math.Max(1, Math.Round(height - (insetY * 2)));
        uint sourceHeight = (uint)Math.Max(1, Math.Ceiling(fontSize * 2.1));
        using var textImage = new MagickImage(MagickColors.Transparent, sourceWidth, sourceHeight);
        CreateTextDrawables(
            preset,
            fontSize,
            color,
            TextAlignment.Center,
            preset.BorderTextBold)
            .Text(textImage.Width / 2d, fontSize * 1.35, text)
            .Draw(textImage);
        // −90 turns the strip counterclockwise for the left side and 90 turns it clockwise for the
        // right. Rotation swaps width and height, so the placement below uses the rotated size.
        textImage.Rotate(preset.BorderTextPosition == TagBorderTextPosition.LeftVertical ? -90 : 90);
        // Centers the strip in the left or right band. The left result is floored at 0, and the
        // right one is capped so the strip cannot pass the right edge.
        double x = preset.BorderTextPosition == TagBorderTextPosition.LeftVertical
            ? Math.Max(0, (insetX - textImage.Width) / 2d)
            : Math.Min(width - textImage.Width, width - insetX + ((insetX - textImage.Width) / 2d));
        // Vertically centered on the whole image height, floored at 0.
        double y = Math.Max(0, (height - textImage.Height) / 2d);
        image.Composite(textImage, (int)Math.Round(x), (int)Math.Round(y), CompositeOperator.Over);
    }

    /// <summary>
    /// Draws an outline-only rectangle; the transparent fill leaves the image inside visible.
    /// </summary>
    private static void DrawFrame(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        IMagickColor<byte> color,
        double thickness)
    {
        new Drawables()
            .FillColor(MagickColors.Transparent)
            .StrokeColor(color)
            .StrokeWidth(thickness)
            .Rectangle(x1, y1, x2, y2)
            .Draw(image);
    }

    /// <summary>
    /// Draws one stroked line segment; each ornament helper below is built from calls to this.
    /// </summary>
    private static void DrawLine(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        IMagickColor<byte> color,
        double thickness)
    {
        new Drawables()
            .FillColor(MagickColors.Transparent)
            .StrokeColor(color)
            .StrokeWidth(thickness)
            .Line(x1, y1, x2, y2)
            .Draw(image);
    }

    /// <summary>
    /// Draws two arms at each of the four corners, running inward along the edges from the corner
    /// point.
    /// </summary>
    private static void DrawCorners(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double length,
        IMagickColor<byte> color,
        double thickness)
    {
        // Arm length is capped at half the shorter side, so arms from neighboring corners at most
        // meet at the midpoint instead of crossing.
        length = Math.Min(length, Math.Min((x2 - x1) / 2, (y2 - y1) / 2));
        DrawLine(image, x1, y1, x1 + length, y1, color, thickness);
        DrawLine(image, x1, y1, x1, y1 + length, color, thickness);
        DrawLine(image, x2, y1, x2 - length, y1, color, thickness);
        DrawLine(image, x2, y1, x2, y1 + length, color, thickness);
        DrawLine(image, x1, y2, x1 + length, y2, color, thickness);
        DrawLine(image, x1, y2, x1, y2 - length, color, thickness);
        DrawLine(image, x2, y2, x2 - length, y2, color, thickness);
        DrawLine(image, x2, y2, x2, y2 - length, color, thickness);
    }

    /// <summary>
    /// Draws a V at the midpoint of each edge, reaching size to either side and pointing inward by
    /// size.
    /// </summary>
    private static void DrawMidpointOrnaments(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double size,
        IMagickColor<byte> color,
        double thickness)
    {
        double cx = (x1 + x2) / 2d;
        double cy = (y1 + y2) / 2d;
        DrawLine(image, cx - size, y1, cx, y1 + size, color, thickness);
        DrawLine(image, cx, y1 + size, cx + size, y1, color, thickness);
        DrawLine(image, cx - size, y2, cx, y2 - size, color, thickness);
        DrawLine(image, cx, y2 - size, cx + size, y2, color, thickness);
        DrawLine(image, x1, cy - size, x1 + size, cy, color, thickness);
        DrawLine(image, x1 + size, cy, x1, cy + size, color, thickness);
        DrawLine(image, x2, cy - size, x2 - size, cy, color, thickness);
        DrawLine(image, x2 - size, cy, x2, cy + size, color, thickness);
    }

    /// <summary>
    /// Ticks run inward from each edge. The top and bottom are split into count equal parts and the
    /// sides into count/2 parts.
    /// </summary>
    private static void DrawEdgeTicks(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double length,
        IMagickColor<byte> color,
        double thickness,
        int count)
    {
        // Starts at 1 and stops before count, so the corners themselves get no tick.
        for (int i = 1; i < count; i++)
        {
            double x = x1 + (x2 - x1) * i / count;
            DrawLine(image, x, y1, x, y1 + length, color, thickness);
            DrawLine(image, x, y2, x, y2 - length, color, thickness);
        }

        // The loop bound uses integer division and the spacing uses count / 2d. With 16 both are
        // 8, giving side ticks at eighths.
        for (int i = 1; i < count / 2; i++)
        {
            double y = y1 + (y2 - y1) * i / (count / 2d);
            DrawLine(image, x1, y, x1 + length, y, color, thickness);
            DrawLine(image, x2, y, x2 - length, y, color, thickness);
        }
    }

    /// <summary>
    /// Draws inward ticks at 25, 50 and 75 percent along every edge, twelve in all.
    /// </summary>
    private static void DrawGridMarks(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double length,
        IMagickColor<byte> color,
        double thickness)
    {
        double[] positions = [0.25, 0.50, 0.75];
        foreach (double pos in positions)
        {
            double x = x1 + (x2 - x1) * pos;
            double y = y1 + (y2 - y1) * pos;
            DrawLine(image, x, y1, x, y1 + length, color, thickness);
            DrawLine(image, x, y2, x, y2 - length, color, thickness);
            DrawLine(image, x1, y, x1 + length, y, color, thickness);
            DrawLine(image, x2, y, x2 - length, y, color, thickness);
        }
    }

    /// <summary>
    /// Centers a diamond on each corner point, so half of each diamond lies outside the rectangle.
    /// </summary>
    private static void DrawCornerDiamonds(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double size,
        IMagickColor<byte> color,
        double thickness)
    {
        DrawDiamond(image, x1, y1, size, color, thickness);
        DrawDiamond(image, x2, y1, size, color, thickness);
        DrawDiamond(image, x1, y2, size, color, thickness);
        DrawDiamond(image, x2, y2, size, color, thickness);
    }

    /// <summary>
    /// Four lines joining the points that lie size away from (x, y) along each axis direction.
    /// </summary>
    private static void DrawDiamond(
        MagickImage image,
        double x,
        double y,
        double size,
        IMagickColor<byte> color,
        double thickness)
    {
        DrawLine(image, x, y - size, x + size, y, color, thickness);
        DrawLine(image, x + size, y, x, y + size, color, thickness);
        DrawLine(image, x, y + size, x - size, y, color, thickness);
        DrawLine(image, x - size, y, x, y - size, color, thickness);
    }

    /// <summary>
    /// Draws only horizontal and diagonal lines. Full-width main lines run along the top and
    /// bottom, thinner accent lines are inset by gap, and diagonal main lines run 2×gap inward from
    /// each corner. The sides are left open.
    /// </summary>
    private static void DrawRibbonEdges(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double gap,
        IMagickColor<byte> main,
        IMagickColor<byte> accent,
        double thickness)
    {
        DrawLine(image, x1, y1, x2, y1, main, thickness);
        DrawLine(image, x1, y2, x2, y2, main, thickness);
        DrawLine(image, x1 + gap, y1 + gap, x2 - gap, y1 + gap, accent, Math.Max(1, thickness * 0.55));
        DrawLine(image, x1 + gap, y2 - gap, x2 - gap, y2 - gap, accent, Math.Max(1, thickness * 0.55));
        DrawLine(image, x1, y1, x1 + gap * 2, y1 + gap * 2, main, thickness);
        DrawLine(image, x2, y1, x2 - gap * 2, y1 + gap * 2, main, thickness);
        DrawLine(image, x1, y2, x1 + gap * 2, y2 - gap * 2, main, thickness);
        DrawLine(image, x2, y2, x2 - gap * 2, y2 - gap * 2, main, thickness);
    }

    /// <summary>
    /// At 32 and 68 percent along each edge, draws a short diagonal from the edge to size/2 deep,
    /// then a run parallel to that edge. That gives eight two-segment marks.
    /// </summary>
    private static void DrawCircuitMarks(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double size,
        IMagickColor<byte> color,
        double thickness)
    {
        double[] positions = [0.32, 0.68];
        foreach (double p in positions)
        {
            double x = x1 + (x2 - x1) * p;
            double y = y1 + (y2 - y1) * p;
            DrawLine(image, x - size, y1, x - size / 2, y1 + size / 2, color, thickness);
            DrawLine(image, x - size / 2, y1 + size / 2, x + size, y1 + size / 2, color, thickness);
            DrawLine(image, x - size, y2, x - size / 2, y2 - size / 2, color, thickness);
            DrawLine(image, x - size / 2, y2 - size / 2, x + size, y2 - size / 2, color, thickness);
            DrawLine(image, x1, y - size, x1 + size / 2, y - size / 2, color, thickness);
            DrawLine(image, x1 + size / 2, y - size / 2, x1 + size / 2, y + size, color, thickness);
            DrawLine(image, x2, y - size, x2 - size / 2, y - size / 2, color, thickness);
            DrawLine(image, x2 - size / 2, y - size / 2, x2 - size / 2, y + size, color, thickness);
        }
    }

    /// <summary>
    /// Crop marks are DrawCorners arms on the rectangle passed in. StudioMarks passes the outer
    /// rectangle, so the marks sit outside its inner frame.
    /// </summary>
    private static void DrawCropMarks(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double length,
        IMagickColor<byte> color,
        double thickness)
    {
        DrawCorners(image, x1, y1, x2, y2, length, color, thickness);
    }

    /// <summary>
    /// Draws a short line across each edge at its midpoint, perpendicular to the edge and centered
    /// on it, so half of it extends outside the rectangle.
    /// </summary>
    private static void DrawCenterMarks(
        MagickImage image,
        double x1,
        double y1,
        double x2,
        double y2,
        double length,
        IMagickColor<byte> color,
        double thickness)
    {
        double cx = (x1 + x2) / 2d;
        double cy = (y1 + y2) / 2d;
        DrawLine(image, cx, y1 - length / 2, cx, y1 + length / 2, color, thickness);
        DrawLine(image, cx, y2 - length / 2, cx, y2 + length / 2, color, thickness);
        DrawLine(image, x1 - length / 2, cy, x1 + length / 2, cy, color, thickness);
        DrawLine(image, x2 - length / 2, cy, x2 + length / 2, cy, color, thickness);
    }

    /// <summary>
    /// Returns an unfinished chain with font, size, fill and alignment set; callers append Text and
    /// Draw. The stroke is transparent, so glyphs are filled only.
    /// </summary>
    private static IDrawables<byte> CreateTextDrawables(
        TagPreset preset,
        double size,
        IMagickColor<byte> color,
        TextAlignment alignment,
        bool? boldOverride = null)
    {
        // An explicit boldOverride, used for border text, takes precedence over preset.Bold. The
        // same flag goes both to TagFontCatalog.ResolveFont and to the font weight.
        bool bold = boldOverride ?? preset.Bold;
        return new Drawables()
            .Font(
                TagFontCatalog.ResolveFont(preset.FontFamilyId, bold),
                FontStyleType.Normal,
                bold ? FontWeight.Bold : FontWeight.Normal,
                FontStretch.Normal)
            .FontPointSize(size)
            .FillColor(color)
            .StrokeColor(MagickColors.Transparent)
            .TextAlignment(alignment);
    }

    /// <summary>
    /// Returns the top-left corner for an item of the given size. Centered anchors ignore insetX,
    /// and TopLeft, like any position not listed, takes the default (insetX, insetY).
    /// </summary>
    private static (double X, double Y) Position(
        TagPosition position,
        double canvasWidth,
        double canvasHeight,
        double itemWidth,
        double itemHeight,
        double insetX,
        double insetY)
    {
        return position switch
        {
            TagPosition.TopCenter => ((canvasWidth - itemWidth) / 2d, insetY),
            TagPosition.TopRight => (canvasWidth - itemWidth - insetX, insetY),
            TagPosition.BottomLeft => (insetX, canvasHeight - itemHeight - insetY),
            TagPosition.BottomCenter => ((canvasWidth - itemWidth) / 2d, canvasHeight - itemHeight - insetY),
            TagPosition.BottomRight => (canvasWidth - itemWidth - insetX, canvasHeight - itemHeight - insetY),
            _ => (insetX, insetY)
        };
    }

    /// <summary>
    /// Blank input and any exception from parsing both return fallback, so a bad color string
    /// yields a default color instead of an exception.
    /// </summary>
    private static MagickColor ParseColor(string? value, MagickColor fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : new MagickColor(value);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// NaN or infinity becomes 2.5; finite values are clamped to 0..40.
    /// </summary>
    private static double ClampPercent(double value)
    {
        if (!double.IsFinite(value))
        {
            return 2.5;
        }

        return Math.Clamp(value, 0, 40);
    }
}
