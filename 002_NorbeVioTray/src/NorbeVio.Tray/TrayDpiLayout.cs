/*
 * Pure layout arithmetic for the tray UI, with logical pixels scaled from a 96 DPI baseline. It
 * covers connect-button and status-dot rectangles, font fitting, caption wrapping, window
 * clamping, image alignment, glow layers and scroll limits. Every DPI-taking method rejects zero
 * or negative DPI with ArgumentOutOfRangeException before computing. Results are returned as the
 * small record structs declared at the end, so callers only read values and hold no state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace NorbeVio.Tray;

internal static class TrayDpiLayout
{
    public const int BaselineDpi = 96;

    public static int Scale(int logicalPixels, int deviceDpi)
    {
        ValidateDeviceDpi(deviceDpi);
        // Rounds halves away from zero: 14 at 144 DPI gives 21, and 2 at 120 DPI gives 2.5, which
        // becomes 3.
        return (int)Math.Round(logicalPixels * deviceDpi / (double)BaselineDpi, MidpointRounding.AwayFromZero);
    }

    public static float Scale(float logicalPixels, int deviceDpi)
    {
        ValidateDeviceDpi(deviceDpi);
        // Unlike the int overload, the result keeps its fraction, for pen widths and glow sizes.
        return logicalPixels * deviceDpi / BaselineDpi;
    }

    /// <summary>
    /// Splits a gutter between the inner margins of two columns using only integer offsets.
    /// </summary>
    public static TwoColumnHorizontalMargins GetTwoColumnHorizontalMargins(int gutter)
    {
        if (gutter < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gutter));
        }

        // Integer division gives any odd pixel to the right column: a gutter of 7 yields 3 and 4.
        int leftInner = gutter / 2;

        return new(
            LeftOuter: 0,
            LeftInner: leftInner,
            RightInner: gutter - leftInner,
            RightOuter: 0);
    }

    public static ConnectButtonGeometry GetConnectButtonGeometry(Size clientSize, int deviceDpi, bool pressed)
    {
        ValidateDeviceDpi(deviceDpi);

        int inset = Scale(14, deviceDpi);
        // Takes the smaller client side minus both insets, floored at zero. At 96 DPI a 120x100
        // client gives 72, centred at (24, 14).
        int diameter = Math.Max(0, Math.Min(clientSize.Width, clientSize.Height) - inset * 2);
        var outerBounds = new Rectangle((clientSize.Width - diameter) / 2, (clientSize.Height - diameter) / 2, diameter, diameter);
        if (pressed)
        {
            // A pressed button moves down by 2 logical pixels without changing size.
            outerBounds.Offset(0, Scale(2, deviceDpi));
        }

        // Each ring width is capped against the space left inside it, so the nested rectangles
        // never reach negative size on tiny clients.
        int outerBorderWidth = Math.Min(Scale(12, deviceDpi), diameter / 2);
        Rectangle innerBounds = Rectangle.Inflate(outerBounds, -outerBorderWidth, -outerBorderWidth);
        int innerBorderWidth = Math.Min(Scale(8, deviceDpi), Math.Min(innerBounds.Width, innerBounds.Height) / 4);
        Rectangle textBounds = Rectangle.Inflate(innerBounds, -innerBorderWidth, -innerBorderWidth);
        int captionInset = Math.Min(Scale(4, deviceDpi), Math.Min(textBounds.Width, textBounds.Height) / 4);
        Rectangle captionBounds = Rectangle.Inflate(textBounds, -captionInset, -captionInset);

        return new(
            outerBounds,
            Rectangle.Inflate(outerBounds, inset, inset),
            innerBounds,
            textBounds,
            captionBounds,
            Scale(4f, deviceDpi),
            Scale(1f, deviceDpi));
    }

    public static StatusDotGeometry GetStatusDotGeometry(Size clientSize, int deviceDpi)
    {
        ValidateDeviceDpi(deviceDpi);

        // One pixel less than the client, so the right and bottom edges of a drawn outline stay
        // inside the control.
        var outerBounds = new Rectangle(0, 0, Math.Max(0, clientSize.Width - 1), Math.Max(0, clientSize.Height - 1));
        int inset = Math.Min(Scale(4, deviceDpi), Math.Min(outerBounds.Width, outerBounds.Height) / 2);
        return new(outerBounds, Rectangle.Inflate(outerBounds, -inset, -inset));
    }

    public static float GetFittedPointSize(
        float preferredPointSize,
        float minimumPointSize,
        float measuredWidth,
        float availableWidth)
    {
        // A zero height skips the height check below, so only the width limits the size.
        return GetFittedPointSize(
            preferredPointSize,
            minimumPointSize,
            new SizeF(measuredWidth, 0),
            new SizeF(availableWidth, 0));
    }

    public static float GetFittedPointSize(
        float preferredPointSize,
        float minimumPointSize,
        SizeF measuredSize,
        SizeF availableSize)
    {
        if (preferredPointSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(preferredPointSize));
        }

        if (minimumPointSize <= 0 || minimumPointSize > preferredPointSize)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumPointSize));
        }

        // Ratio starts at 1 and shrinks by any dimension that overflows. Non-positive sizes are
        // ignored. With preferred 12, measured width 150 and available 100, the ratio is 0.667 and
        // the result is 8 unless the minimum is larger.
        float ratio = 1;
        if (measuredSize.Width > 0 && availableSize.Width > 0)
        {
            ratio = Math.Min(ratio, availableSize.Width / measuredSize.Width);
        }

        if (measuredSize.Height > 0 && availableSize.Height > 0)
        {
            ratio = Math.Min(ratio, availableSize.Height / measuredSize.Height);
        }

        // Text that already fits is never enlarged past the preferred size.
        if (ratio >= 1)
        {
            return preferredPointSize;
        }

        return Math.Max(minimumPointSize, preferredPointSize * ratio);
    }

    public static float GetDpiAdjustedMinimumPointSize(float baselinePointSize, int deviceDpi)
    {
        if (baselinePointSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(baselinePointSize));
        }

        ValidateDeviceDpi(deviceDpi);
        // Inverse of Scale: a baseline of 8 points at 192 DPI becomes 4, so the minimum keeps the
        // same pixel size when the font itself is scaled.
        return baselinePointSize * BaselineDpi / deviceDpi;
    }

    /// <summary>
    /// Splits a caption into at most two lines of balanced length, breaking a single word on a text-element boundary.
    /// </summary>
    public static string[] SplitCaption(string caption)
    {
        ArgumentNullException.ThrowIfNull(caption);

        // A null separator array splits on any whitespace, and removing empties collapses runs, so
        // whitespace-only input returns one empty line.
        string[] words = caption.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return [string.Empty];
        }

        if (words.Length > 1)
        {
            int separateLineIndex = 1;
            int smallestLengthDifference = int.MaxValue;
            // Each split point is tried. The strict less-than keeps the earliest split on ties.
            // "Connect to server" differs by 2 at index 1 and by 4 at index 2, so the result is
            // "Connect" / "to server".
            for (int index = 1; index < words.Length; index++)
            {
                int firstLineLength = string.Join(' ', words[..index]).Length;
                int secondLineLength = string.Join(' ', words[index..]).Length;
                int lengthDifference = Math.Abs(firstLineLength - secondLineLength);
                if (lengthDifference < smallestLengthDifference)
                {
                    separateLineIndex = index;
                    smallestLengthDifference = lengthDifference;
                }
            }

            return [
                string.Join(' ', words[..separateLineIndex]),
                string.Join(' ', words[separateLineIndex..])
            ];
        }

        string text = words[0];
        // Splitting at text-element starts never separates a surrogate pair or a base character
        // from its combining marks. One element cannot be split.
        int[] textElementIndexes = StringInfo.ParseCombiningCharacters(text);
        if (textElementIndexes.Length < 2)
        {
            return [text];
        }

        // (n+1)/2 puts any extra element on the first line: "Connect" has 7 elements and splits at
        // 4 into "Conn" / "ect".
        int splitIndex = textElementIndexes[(textElementIndexes.Length + 1) / 2];
        return [
            text[..splitIndex],
            text[splitIndex..]
        ];
    }

    public static Rectangle ConstrainToWorkingArea(Rectangle windowBounds, Rectangle workingArea)
    {
        // An empty working area, as can happen during display changes, leaves the bounds
        // untouched.
        if (workingArea.Width <= 0 || workingArea.Height <= 0)
        {
            return windowBounds;
        }

        // The window shrinks to fit, then its position is clamped. A 300-wide window at x=1900 in
        // a 0–1920 area moves to 1620.
        int width = Math.Min(windowBounds.Width, workingArea.Width);
        int height = Math.Min(windowBounds.Height, workingArea.Height);
        int left = Math.Min(Math.Max(windowBounds.Left, workingArea.Left), workingArea.Right - width);
        int top = Math.Min(Math.Max(windowBounds.Top, workingArea.Top), workingArea.Bottom - height);
        return new(left, top, width, height);
    }

    /// <summary>
    /// Returns a vertical offset that puts the centre of the visible part of a uniformly scaled image at the target point.
    /// </summary>
    public static int GetVisibleContentVerticalOffset(
        Size sourceSize,
        Rectangle visibleSourceBounds,
        Size displaySize,
        int targetCenterY)
    {
        if (sourceSize.Width <= 0 || sourceSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceSize));
        }

        if (displaySize.Width <= 0 || displaySize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(displaySize));
        }

        if (visibleSourceBounds.Width <= 0 ||
            visibleSourceBounds.Height <= 0 ||
            visibleSourceBounds.Left < 0 ||
            visibleSourceBounds.Top < 0 ||
            visibleSourceBounds.Right > sourceSize.Width ||
            visibleSourceBounds.Bottom > sourceSize.Height)
        {
            throw new ArgumentOutOfRangeException(nameof(visibleSourceBounds));
        }

        // Uniform fit is centred vertically. A 100x200 source in a 100x100 display has scale 0.5
        // and no letterbox. Visible rows 50–150 centre at 50, so a target of 40 gives -10.
        double scale = Math.Min(displaySize.Width / (double)sourceSize.Width, displaySize.Height / (double)sourceSize.Height);
        double renderedHeight = sourceSize.Height * scale;
        double renderedCenter = (displaySize.Height - renderedHeight) / 2 + (visibleSourceBounds.Top + visibleSourceBounds.Height / 2d) * scale;
        return (int)Math.Round(targetCenterY - renderedCenter, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Produces soft outer-glow layers from the outermost ring inward, brighter when hovered or pulsing.
    /// </summary>
    public static IReadOnlyList<GlowLayer> GetSoftGlowLayers(float maximumExpansion, bool hovered, float pulse)
    {
        if (maximumExpansion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumExpansion));
        }

        float visiblePulse = Math.Clamp(pulse, 0, 1);
        // Ring count follows the expansion clamped to 12–20. renderOpacity scales per-layer alpha
        // down as rings increase, keeping the stacked glow about equally bright.
        int layerCount = Math.Clamp((int)Math.Ceiling(maximumExpansion), 12, 20);
        const double falloffRate = 3.2;
        float renderOpacity = 14f / layerCount;

        var allLayers = new GlowLayer[layerCount];
        // Outermost ring first, stored at index 0, so drawing in array order paints inner,
        // brighter rings on top.
        for (int ring = layerCount; ring >= 1; ring--)
        {
            double normalizedDistance = ring / (double)layerCount;
            // Gaussian-style falloff: at the outer edge exp(-3.2) is about 0.04. With 12 rings the
            // outer alpha is round(1.89 × 1.167) = 2, and the innermost ring's is 13.
            double distanceFalloff = Math.Exp(-falloffRate * normalizedDistance * normalizedDistance);

            double opacity = 1.5 + 9.5 * distanceFalloff;
            if (hovered)
            {
                opacity += 1.1 * distanceFalloff;
            }

            // The pulse is clamped to 0–1 and adds up to 1.5 times the falloff, strongest near the
            // button.
            opacity += visiblePulse * 1.5 * distanceFalloff;

            allLayers[layerCount - ring] = new(
                maximumExpansion * ring / layerCount,
                Math.Clamp((int)Math.Round(opacity * renderOpacity, MidpointRounding.AwayFromZero), 1, 20));
        }

        return allLayers;
    }

    public static VerticalScrollMetrics GetVerticalScrollMetrics(int contentHeight, int viewportHeight, int requestedValue)
    {
        if (contentHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(contentHeight));
        }

        if (viewportHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        }

        // Scrolling is needed only when content exceeds the viewport. Content 500 and viewport 300
        // give a maximum of 200, so a request of 250 becomes 200.
        int maximumOffset = Math.Max(0, contentHeight - viewportHeight);
        return new(maximumOffset > 0, Math.Clamp(requestedValue, 0, maximumOffset), maximumOffset);
    }

    private static void ValidateDeviceDpi(int deviceDpi)
    {
        if (deviceDpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(deviceDpi), deviceDpi, "Device DPI must be positive.");
        }
    }
}

internal readonly record struct VerticalScrollMetrics(bool IsScrollRequired, int Value, int MaximumOffset);

internal readonly record struct TwoColumnHorizontalMargins(int LeftOuter, int LeftInner, int RightInner, int RightOuter);

/// <summary>
/// Rectangles nest from the glow inward to the caption. The two widths are float pen sizes already
/// scaled for DPI.
/// </summary>
internal readonly record struct ConnectButtonGeometry(
    Rectangle Bounds,
    Rectangle GlowBounds,
    Rectangle InnerBounds,
    Rectangle TextBounds,
    Rectangle CaptionBounds,
    float BorderWidth,
    float InnerBorderWidth);

internal readonly record struct StatusDotGeometry(Rectangle OuterBounds, Rectangle InnerBounds);
