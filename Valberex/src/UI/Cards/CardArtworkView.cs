/*
 * Displays card artwork inside a clipped area, falling back to a centered star glyph over a dark
 * fill when no texture exists.
 */
using Godot;
using Valberex.UI.Design;
namespace Valberex.UI.Cards;
internal partial class CardArtworkView : Control
{
    private readonly TextureRect _texture = new() { ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize, StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter=MouseFilterEnum.Ignore };
    private readonly Label _fallback = CardStyle.Text("✦", 52, CardStyle.Purple);
    /// <summary>
    /// Children are added in draw order: the texture, added last, covers the glyph, which sits
    /// above the dark fill.
    /// </summary>
    public override void _Ready() { ClipContents=true; MouseFilter=MouseFilterEnum.Ignore; var overlay=new ColorRect{Color=FantasyTokens.SurfaceDeep,MouseFilter=MouseFilterEnum.Ignore}; AddChild(overlay); overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); AddChild(_fallback); _fallback.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); _fallback.HorizontalAlignment=HorizontalAlignment.Center; _fallback.VerticalAlignment=VerticalAlignment.Center; AddChild(_texture); _texture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); }
    /// <summary>
    /// The glyph shows only when both artwork and placeholder are null.
    /// </summary>
    internal void SetTexture(Texture2D? artwork, Texture2D placeholder) { _texture.Texture = artwork ?? placeholder; _fallback.Visible = _texture.Texture == null; }
}
