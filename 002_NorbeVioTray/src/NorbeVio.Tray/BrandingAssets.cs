namespace NorbeVio.Tray;

/// <summary>
/// The brand images. No artwork ships in this repository, so each is a blank placeholder of the size the
/// window lays out; the caller owns and disposes the image.
/// </summary>
internal static class BrandingAssets
{
    public static Image LoadLogoImage() => new Bitmap(256, 256);

    public static Image LoadHorizontalLogoImage() => new Bitmap(160, 36);

    public static Image LoadConnectArtworkImage() => new Bitmap(TrayVisualStyle.ConnectDiameter, TrayVisualStyle.ConnectDiameter);
}
