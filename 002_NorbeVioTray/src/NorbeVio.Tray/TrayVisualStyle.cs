/*
 * Shared constants for the tray's dark visual theme: layout sizes, animation timings and a colour
 * palette of background, surface, border, text and accent colours.
 */
namespace NorbeVio.Tray;

using System.Drawing;

internal static class TrayVisualStyle
{
    public const int CornerRadius = 9;
    public const int OuterPadding = 22;
    public const int CardPaddingHorizontal = 15;
    public const int CardPaddingVertical = 12;
    public const int ControlHeight = 46;
    public const int ButtonMinimumWidth = 92;
    public const int ConnectDiameter = 216;
    public const int ConnectAreaHeight = 220;
    /// <summary>
    /// At 20 ms per frame, a 360 ms state transition takes 18 frames and a 2400 ms attention pulse
    /// takes 120.
    /// </summary>
    public const int StateTransitionMilliseconds = 360;
    public const int AnimationFrameMilliseconds = 20;
    public const int AttentionPulseMilliseconds = 2400;

    /// <summary>
    /// FromArgb with three arguments gives opaque colours (alpha 255). The surfaces brighten step
    /// by step from Background through Surface, SurfaceRaised and SurfaceHover to SurfacePressed;
    /// for example, the red channel goes 7, 14, 18, 25, 31.
    /// </summary>
    public static readonly Color Background = Color.FromArgb(7, 12, 18);
    public static readonly Color Surface = Color.FromArgb(14, 22, 31);
    public static readonly Color SurfaceRaised = Color.FromArgb(18, 28, 39);
    public static readonly Color SurfaceHover = Color.FromArgb(25, 38, 52);
    public static readonly Color SurfacePressed = Color.FromArgb(31, 46, 62);
    public static readonly Color Border = Color.FromArgb(49, 66, 84);
    public static readonly Color StrongBorder = Color.FromArgb(92, 116, 143);
    /// <summary>
    /// Text colours dim in order: Text, then MutedText, then SubtleText.
    /// </summary>
    public static readonly Color Text = Color.FromArgb(245, 247, 250);
    public static readonly Color MutedText = Color.FromArgb(179, 190, 204);
    public static readonly Color SubtleText = Color.FromArgb(146, 160, 178);
    public static readonly Color Focus = Color.FromArgb(62, 211, 225);
    /// <summary>
    /// The Primary accent has a lighter hover shade and a darker pressed shade; its green channel
    /// goes 218 on hover, 202 at rest and 181 when pressed.
    /// </summary>
    public static readonly Color Primary = Color.FromArgb(72, 202, 214);
    public static readonly Color PrimaryHover = Color.FromArgb(91, 218, 228);
    public static readonly Color PrimaryPressed = Color.FromArgb(53, 181, 194);
}
