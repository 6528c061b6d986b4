/*
 * Applies the client's colour themes: resource dictionaries compiled into this assembly, one file
 * per theme in the folder of the themes' namespace (Dratavo.Wpf.Themes: Themes/Dark.xaml).
 * Applying a theme replaces the one applied before it in the application's resources.
 */
using System;
using System.Windows;

namespace Dratavo.Wpf.Themes
{
    public static class ThemeManager
    {
        private const string RootNamespace = "Dratavo.Wpf";

        private static string _themesFolder;
        private static ResourceDictionary _applied;

        /// <summary>Names the namespace whose folder holds the themes.</summary>
        public static void Initialize(string themesNamespace)
        {
            _themesFolder = themesNamespace.Substring(RootNamespace.Length + 1).Replace('.', '/');
        }

        public static void ApplyDefaultTheme(string name)
        {
            if (_themesFolder == null)
            {
                throw new InvalidOperationException("ThemeManager is not initialized.");
            }

            var theme = new ResourceDictionary
            {
                Source = new Uri(string.Format("pack://application:,,,/{0};component/{1}/{2}.xaml", typeof(ThemeManager).Assembly.GetName().Name, _themesFolder, name), UriKind.Absolute)
            };
            var resources = Application.Current.Resources.MergedDictionaries;
            if (_applied != null)
            {
                resources.Remove(_applied);
            }
            resources.Add(theme);
            _applied = theme;
        }
    }

    /// <summary>The resource keys every theme defines.</summary>
    public static class ThemeKeys
    {
        public const string ToastBackground = "ToastBackground";
        public const string ToastForeground = "ToastForeground";
    }
}
