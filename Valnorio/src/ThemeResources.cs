/*
 * Builds Avalonia dark and light theme dictionaries that share one set of keys and differ only in
 * their colour values. Each Populate method first adds the thirteen named colours from its
 * palette. It then registers deferred factories for the matching solid brushes, a diagonal
 * gradient brush and a drop shadow. The Create methods run the matching Populate method on a new
 * dictionary. Solid brushes read their colour back out of the same dictionary when they are built,
 * so the colours must be present before any brush is resolved.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

public static class ThemeResources
{
    // Keys of the named colours, in the order they are added.
    private static readonly int[] ColorKeyIds =
    {
        1641697366, 1641697356, 1641697319, 1641697281, 1641701361, 1641701354, 1641701340,
        1641701326, 1641701285, 1641701272, 1641701257, 1641701244, 1641701207
    };

    // Keys of the solid brushes; each brush uses the colour at the same position.
    private static readonly int[] BrushKeyIds =
    {
        1641708478, 1641703171, 1641708406, 1641708295, 1641708029, 1641708368, 1641707598,
        1641701198, 1641701157, 1641701144, 1641701129, 1641708354, 1641701116
    };

    private const int GradientBrushKeyId = 1641701075;
    private const int ShadowEffectKeyId = 1641701068;

    /// <summary>
    /// Values for Color.FromUInt32, matched by position to ColorKeyIds; each palette needs at least
    /// as many entries as ColorKeyIds, or AddColorsAndBrushes indexes past its end.
    /// </summary>
    private static readonly uint[] DarkColors =
    {
        4280163870u, 4281150768u, 4280032284u, 4293388778u, 4288387995u, 4282335046u, 4283080447u,
        4284526335u, 4283215696u, 4294198070u, 4294940672u, 2569348390u, 872415231u
    };

    private static readonly uint[] LightColors =
    {
        4294309365u, 4294967295u, 4292927712u, 4280163870u, 4284900966u, 4291611852u, 4280391411u,
        4282557941u, 4283215696u, 4294198070u, 4294940672u, 3439329279u, 855638016u
    };

    public static void PopulateDarkResources(IServiceProvider sp, ResourceDictionary rootInstance)
    {
        AddColorsAndBrushes(rootInstance, DarkColors);
        // Deferred entries store only a factory, which builds the value when the key is looked up,
        // not while the dictionary is being filled.
        rootInstance.AddDeferred(StringCache.GetString(GradientBrushKeyId), _ => CreateGradientBrush(0x44252526u, 0x66252526u));
        rootInstance.AddDeferred(StringCache.GetString(ShadowEffectKeyId), _ => CreateShadowEffect(0x80000000u));
    }

    public static ResourceDictionary CreateDarkResources(IServiceProvider sp)
    {
        var rootInstance = new ResourceDictionary();
        PopulateDarkResources(sp, rootInstance);
        return rootInstance;
    }

    public static void PopulateLightResources(IServiceProvider sp, ResourceDictionary rootInstance)
    {
        AddColorsAndBrushes(rootInstance, LightColors);
        rootInstance.AddDeferred(StringCache.GetString(GradientBrushKeyId), _ => CreateGradientBrush(0xAAFFFFFFu, 0xCCFFFFFFu));
        rootInstance.AddDeferred(StringCache.GetString(ShadowEffectKeyId), _ => CreateShadowEffect(0x40000000u));
    }

    public static ResourceDictionary CreateLightResources(IServiceProvider sp)
    {
        var rootInstance = new ResourceDictionary();
        PopulateLightResources(sp, rootInstance);
        return rootInstance;
    }

    private static void AddColorsAndBrushes(ResourceDictionary resources, uint[] colors)
    {
        for (var i = 0; i < ColorKeyIds.Length; i++)
            resources.Add(StringCache.GetString(ColorKeyIds[i]), Color.FromUInt32(colors[i]));

        // Brush i takes its key from ColorKeyIds[i], so BrushKeyIds must not be longer than
        // ColorKeyIds.
        for (var i = 0; i < BrushKeyIds.Length; i++)
        {
            // The key is copied into a per-iteration local because the lambda runs later. If it
            // used i instead, it would see the loop's final value of 13 and index past the end of
            // ColorKeyIds.
            var colorKey = StringCache.GetString(ColorKeyIds[i]);
            resources.AddDeferred(StringCache.GetString(BrushKeyIds[i]), _ => CreateBrush(resources, colorKey));
        }
    }

    private static object CreateBrush(ResourceDictionary resources, string colorKey)
    {
        var solidColorBrush = new SolidColorBrush();
        // If the colour key is missing or holds something other than a Color, the brush is still
        // returned, keeping its default colour.
        if (resources.TryGetResource(colorKey, null, out var value) && value is Color color)
            solidColorBrush.Color = color;
        return solidColorBrush;
    }

    private static object CreateGradientBrush(uint startColor, uint endColor)
    {
        // Relative points (0,0) to (1,1) run the gradient from the top-left corner to the
        // bottom-right corner of whatever it fills.
        var linearGradientBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        linearGradientBrush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(startColor), Offset = 0d });
        linearGradientBrush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(endColor), Offset = 1d });
        return linearGradientBrush;
    }

    private static object CreateShadowEffect(uint color)
    {
        // The shadow has no horizontal offset and falls 4 units downward, blurred over a 20-unit
        // radius.
        return new DropShadowEffect
        {
            BlurRadius = 20d,
            Color = Color.FromUInt32(color),
            OffsetX = 0d,
            OffsetY = 4d
        };
    }
}
