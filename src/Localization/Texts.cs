using System.Resources;

namespace EventsMigrator.Localization;

/// <summary>
/// This reads the operator-facing texts from Texts.resx, one entry per TextResources member.
/// </summary>
internal static class Texts
{
    public static ResourceManager ResourceManager { get; } =
        new("EventsMigrator.Localization.Texts", typeof(Texts).Assembly);
}
