using System;
using System.Windows;

namespace LorleVan.UI.Wpf.Themes;

/// <summary>The chat views' shared resources (<c>ChatResources.xaml</c>): converters and card styles.</summary>
public static class ChatResources
{
    private static readonly Lazy<ResourceDictionary> SharedDictionary = new Lazy<ResourceDictionary>(() =>
        new ResourceDictionary { Source = new Uri("/LorleVan.UI.Wpf;component/src/Themes/ChatResources.xaml", UriKind.Relative) });

    public static ResourceDictionary Shared => SharedDictionary.Value;
}
