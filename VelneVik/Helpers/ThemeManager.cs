using System;
using System.Windows;
using System.Windows.Media;

namespace VelneVik.Helpers;

/// <summary>
/// 主题风格：云白极简 / 毛玻璃 / 霓虹暗夜。The names are the values saved as [widget] 主题风格.
/// </summary>
public enum ThemeType
{
    CloudWhite,
    Glass,
    NeonNoir
}

/// <summary>
/// One palette. Every brush is frozen, so it can be shared between windows and threads.
/// </summary>
public sealed class ThemePalette
{
    public ThemeType Type { get; init; }
    public SolidColorBrush BgPanel { get; init; } = null!;
    public SolidColorBrush BorderPanel { get; init; } = null!;
    public SolidColorBrush BgCardInner { get; init; } = null!;
    public SolidColorBrush BgCardInnerHover { get; init; } = null!;
    public SolidColorBrush BorderCard { get; init; } = null!;
    public SolidColorBrush BorderAccent { get; init; } = null!;
    public SolidColorBrush BgAccent { get; init; } = null!;
    public SolidColorBrush BgAccentHover { get; init; } = null!;
    public SolidColorBrush AccentLight { get; init; } = null!;
    public SolidColorBrush TextPrimary { get; init; } = null!;
    public SolidColorBrush TextSecondary { get; init; } = null!;
    public SolidColorBrush TextMuted { get; init; } = null!;
    public SolidColorBrush TextGold { get; init; } = null!;
    public SolidColorBrush TextIconMuted { get; init; } = null!;
    public SolidColorBrush ColorRed { get; init; } = null!;
    public SolidColorBrush ColorAccent { get; init; } = null!;
    public SolidColorBrush BtnHover { get; init; } = null!;
    public SolidColorBrush HeaderText { get; init; } = null!;
    public SolidColorBrush ColorCyan { get; init; } = null!;
    public SolidColorBrush InactiveText { get; init; } = null!;
}

public static class ThemeManager
{
    /// <summary>
    /// 主题切换后触发。Static, so each subscriber must remove itself when it closes.
    /// </summary>
    public static event Action? ThemeChanged;

    public static ThemePalette Current { get; private set; } = CreatePalette(ThemeType.CloudWhite);

    public static void SwitchTheme(ThemeType type)
    {
        Current = CreatePalette(type);
        PutIntoResources();
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// "Glass" and "NeonNoir" map to their themes; anything else, "CloudWhite" included, is
    /// 云白极简.
    /// </summary>
    public static ThemeType ThemeTypeFromConfig(string? value) => value switch
    {
        "Glass" => ThemeType.Glass,
        "NeonNoir" => ThemeType.NeonNoir,
        _ => ThemeType.CloudWhite
    };

    /// <summary>
    /// 启动时调用（在任何窗口创建前）：应用已保存的主题，并把画刷按名称放入应用资源，
    /// so the windows' XAML can use them as DynamicResource.
    /// </summary>
    public static void ApplyToResources()
    {
        var config = new Models.AppConfig("config.ini");
        Current = CreatePalette(ThemeTypeFromConfig(config.WidgetTheme));
        PutIntoResources();
    }

    private static void PutIntoResources()
    {
        var resources = Application.Current?.Resources;
        if (resources == null) return;
        foreach (var property in typeof(ThemePalette).GetProperties())
        {
            if (property.GetValue(Current) is SolidColorBrush brush)
                resources[property.Name] = brush;
        }
    }

    private static ThemePalette CreatePalette(ThemeType type) => type switch
    {
        ThemeType.Glass => new ThemePalette
        {
            Type = type,
            BgPanel = Brush("#B3FFFFFF"), BorderPanel = Brush("#66FFFFFF"),
            BgCardInner = Brush("#4DFFFFFF"), BgCardInnerHover = Brush("#80FFFFFF"),
            BorderCard = Brush("#59FFFFFF"), BorderAccent = Brush("#8060A5FA"),
            BgAccent = Brush("#CC3B82F6"), BgAccentHover = Brush("#E62563EB"),
            AccentLight = Brush("#403B82F6"),
            TextPrimary = Brush("#0F172A"), TextSecondary = Brush("#334155"), TextMuted = Brush("#64748B"),
            TextGold = Brush("#B45309"), TextIconMuted = Brush("#94A3B8"),
            ColorRed = Brush("#EF4444"), ColorAccent = Brush("#3B82F6"), BtnHover = Brush("#33FFFFFF"),
            HeaderText = Brush("#1E293B"), ColorCyan = Brush("#0891B2"), InactiveText = Brush("#475569")
        },
        ThemeType.NeonNoir => new ThemePalette
        {
            Type = type,
            BgPanel = Brush("#F0111827"), BorderPanel = Brush("#FF312E81"),
            BgCardInner = Brush("#FF1F2937"), BgCardInnerHover = Brush("#FF273449"),
            BorderCard = Brush("#FF374151"), BorderAccent = Brush("#FFA855F7"),
            BgAccent = Brush("#FF7C3AED"), BgAccentHover = Brush("#FF8B5CF6"),
            AccentLight = Brush("#407C3AED"),
            TextPrimary = Brush("#F9FAFB"), TextSecondary = Brush("#D1D5DB"), TextMuted = Brush("#9CA3AF"),
            TextGold = Brush("#FBBF24"), TextIconMuted = Brush("#6B7280"),
            ColorRed = Brush("#F87171"), ColorAccent = Brush("#22D3EE"), BtnHover = Brush("#33FFFFFF"),
            HeaderText = Brush("#E0E7FF"), ColorCyan = Brush("#22D3EE"), InactiveText = Brush("#9CA3AF")
        },
        _ => new ThemePalette
        {
            Type = ThemeType.CloudWhite,
            BgPanel = Brush("#F2FFFFFF"), BorderPanel = Brush("#FFE2E8F0"),
            BgCardInner = Brush("#FFF8FAFC"), BgCardInnerHover = Brush("#FFF1F5F9"),
            BorderCard = Brush("#FFE2E8F0"), BorderAccent = Brush("#FF93C5FD"),
            BgAccent = Brush("#FF4DA3FF"), BgAccentHover = Brush("#FF2563EB"),
            AccentLight = Brush("#FFE0EEFF"),
            TextPrimary = Brush("#1A1A2E"), TextSecondary = Brush("#334155"), TextMuted = Brush("#94A3B8"),
            TextGold = Brush("#D97706"), TextIconMuted = Brush("#CBD5E1"),
            ColorRed = Brush("#EF4444"), ColorAccent = Brush("#4DA3FF"), BtnHover = Brush("#FFF1F5F9"),
            HeaderText = Brush("#1A1A2E"), ColorCyan = Brush("#06B6D4"), InactiveText = Brush("#64748B")
        }
    };

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
