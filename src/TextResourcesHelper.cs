using System.Globalization;
using EventsMigrator.Localization;

namespace EventsMigrator;

/// <summary>
/// This returns the text of a TextResources key, with the arguments put into its format items.
/// </summary>
public static class TextResourcesHelper
{
    public static string GetString(TextResources key, params object[] args)
    {
        var text = Texts.ResourceManager.GetString(key.ToString(), CultureInfo.CurrentUICulture)
                   ?? throw new KeyNotFoundException($"No text for {key}");
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
