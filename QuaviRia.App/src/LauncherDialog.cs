using System.Windows;
using QuaviRia.App.Localization;

namespace QuaviRia.App;

/// <summary>The launcher's message box, in the UI language.</summary>
public static class LauncherDialog
{
    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        MessageBox.Show(LauncherLanguage.Current.Translate(text), LauncherLanguage.Current.Translate(title), buttons, image);
}
