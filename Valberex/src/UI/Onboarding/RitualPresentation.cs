/*
 * Builds the shared look of the onboarding ritual screens: a dimmed full-screen backdrop, centered
 * themed labels, elemental buttons and creature portraits. Creature artwork is loaded once per
 * resource path and cached. Starter card art is cropped before reuse, and missing art falls back
 * to a placeholder.
 */
using System;
using System.Collections.Generic;
using Godot;
using Valberex.Domain;
using Valberex.UI.Cards;
using Valberex.UI.Design;

namespace Valberex.UI.Onboarding;

internal static class RitualPresentation
{
    /// <summary>
    /// Loaded on the first call that finds the file and reused by later calls.
    /// </summary>
    private static Texture2D? _background;
    internal static void Background(Control owner)
    {
        const string path="res://assets/ui/backgrounds/main_menu_bg_cropped.jpg";
        var world=new TextureRect{Name="RitualWorld",Texture=ResourceLoader.Exists(path)?_background??=GD.Load<Texture2D>(path):null,ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered,MouseFilter=Control.MouseFilterEnum.Ignore,Modulate=new Color(.72f,.76f,.89f)};
        // Added before the veil so the veil draws over the image and dims it.
        owner.AddChild(world,@internal:Node.InternalMode.Disabled); world.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var veil=new ColorRect{Color=new Color(FantasyTokens.Background,.77f),MouseFilter=Control.MouseFilterEnum.Ignore};
        owner.AddChild(veil,@internal:Node.InternalMode.Disabled); veil.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        owner.Theme=FantasyTheme.Get();
    }
    internal static Label Text(string name,string text,int size=18,Color? color=null)
    {
        // Size picks the role: 25 and up is Display, 18 to 24 Heading, 14 to 17 Body, below 14
        // Caption. Sizes 14 and 15 are raised to 16.
        var label=new Label{Text=text}; FantasyTheme.StyleLabel(label,size>=25?TextRole.Display:size>=18?TextRole.Heading:size>=14?TextRole.Body:TextRole.Caption,color);label.AddThemeFontSizeOverride("font_size",size>=14&&size<16?16:size); label.Name=name; label.AutowrapMode=TextServer.AutowrapMode.WordSmart; label.HorizontalAlignment=HorizontalAlignment.Center; return label;
    }
    internal static Button Action(string name,string text,Color accent,bool reduceMotion=false)
    {
        // The reduce-motion flag is only stored as metadata for other code to read.
        var button=new Button{Name=name,Text=text,CustomMinimumSize=new Vector2(0,52),MouseDefaultCursorShape=Control.CursorShape.PointingHand,FocusMode=Control.FocusModeEnum.All}; button.SetMeta("reduce_motion",reduceMotion);
        FantasyTheme.StyleButton(button,ButtonVariant.Elemental,accent);
        return button;
    }
    /// <summary>
    /// Views holds the texture handed out per path, which may be a crop of the source kept in
    /// Sources.
    /// </summary>
    private static readonly Dictionary<string,Texture2D> Sources=new(StringComparer.Ordinal);private static readonly Dictionary<string,Texture2D> Views=new(StringComparer.Ordinal);
    internal static Texture2D CreatureArtwork(CreatureDefinition creature)
    {
        var path="res://assets/"+creature.ArtworkKey; if(Views.TryGetValue(path,out var cached)) return cached;
        // Missing files are not cached, so each call checks again and gets a placeholder keyed by
        // the lowercased element.
        if(!ResourceLoader.Exists(path))return CardStyle.Placeholder(creature.Element.ToString().ToLowerInvariant());
        var source=GD.Load<Texture2D>(path); Sources[path]=source; Texture2D view=source;
        // The crop spans x 100 to 755 and y 225 to 1220 of the source.
        if(creature.ArtworkKey.StartsWith("art/cards/starters/",StringComparison.Ordinal)) view=new AtlasTexture{Atlas=source,Region=new Rect2(100,225,655,995),FilterClip=true};
        Views[path]=view; return view;
    }
    internal static void AssignCreatureArtwork(TextureRect target,CreatureDefinition creature)=>target.Texture=CreatureArtwork(creature);
    internal static TextureRect Portrait(string name,Texture2D? texture=null)=>new(){Name=name,Texture=texture,ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered,MouseFilter=Control.MouseFilterEnum.Ignore};
}
