// Stand-in for the icon library Projektanker.Icons.Avalonia (not served here): only the members
// Valnorio calls. Providers are registered by type; an Icon keeps its Value and draws as a blank
// placeholder of its size.
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia
{
    public interface IIconProvider
    {
    }

    public sealed class IconProvider
    {
        private readonly List<IIconProvider> _providers = new();

        public static IconProvider Current { get; } = new();

        public IconProvider Register<TIconProvider>() where TIconProvider : IIconProvider, new()
        {
            _providers.Add(new TIconProvider());
            return this;
        }
    }

    public class Icon : Control
    {
        public static readonly StyledProperty<string?> ValueProperty =
            AvaloniaProperty.Register<Icon, string?>(nameof(Value));

        public string? Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize) => new(16, 16);
    }
}

namespace Projektanker.Icons.Avalonia.FontAwesome
{
    public sealed class FontAwesomeIconProvider : IIconProvider
    {
    }
}
