// Stand-in for the MaterialDesignThemes package, which is not served here. It holds only what
// MyMailFinder's XAML and code use: PackIcon, Card, HintAssist and one theme dictionary
// (Themes/MaterialDesignTheme.Defaults.xaml) with the brushes and styles they name.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Sync,
        FolderOpen,
        Account,
        Cog,
        Filter,
        Delete,
    }

    /// <summary>
    /// Shows the icon of its Kind as a plain text glyph.
    /// </summary>
    public class PackIcon : TextBlock
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(PackIconKind.Sync, (d, _) => ((PackIcon)d).UpdateGlyph()));

        public PackIcon()
        {
            TextAlignment = TextAlignment.Center;
            UpdateGlyph();
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        private void UpdateGlyph()
        {
            Text = Kind switch
            {
                PackIconKind.Sync => "⟳",
                PackIconKind.FolderOpen => "📂",
                PackIconKind.Account => "👤",
                PackIconKind.Cog => "⚙",
                PackIconKind.Filter => "▽",
                PackIconKind.Delete => "🗑",
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// A content control drawn on a card background; its template is in the theme dictionary.
    /// </summary>
    public class Card : ContentControl
    {
    }

    /// <summary>
    /// Holds a hint text for input controls.
    /// </summary>
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

        public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

        public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);
    }
}
