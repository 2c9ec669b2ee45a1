namespace NorbeVio.Tray;

/// <summary>One ring of the connect button's soft glow: how far it reaches past the button and its opacity.</summary>
internal readonly record struct GlowLayer(float Expansion, int Alpha);
