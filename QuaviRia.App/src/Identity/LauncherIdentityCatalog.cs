/*
 * Turns account data and catalog keys into image sources for the launcher's avatar and frame.
 * Picture and border names resolve first through IdentityAssetCatalog and fall back to paths under
 * the website's style folder. BuildAvatarSource chooses between a stored image, a named picture, a
 * Discord avatar and a bundled logo. IsRaisedBorder and BuildBorderMargin size the frame around
 * the avatar and push certain themed frames higher.
 */
using System.Linq;

namespace QuaviRia.App.Identity;

public static class LauncherIdentityCatalog
{
  /// <summary>
  /// Every name here contains a dot, so BuildAvatarSource treats each one as a file name rather
  /// than a request for the stored image.
  /// </summary>
  public static IReadOnlyList<string> ProfilePictures { get; } =
  [
    "Untitled design - 2025-12-28T150451.471.png", "Untitled design - 2025-12-28T150549.120.png", "Untitled design - 2025-12-28T150628.291.png", "Untitled design - 2025-12-28T150704.300.png",
    "Untitled design - 2025-12-28T150955.666.png", "Untitled design - 2025-12-28T151045.092.png", "Untitled design - 2025-12-28T151202.586.png", "Untitled design - 2025-12-28T151216.440.png",
    "Untitled design - 2025-12-28T151229.641.png", "Untitled design - 2025-12-28T151238.978.png", "Untitled design - 2025-12-28T151321.349.png", "Untitled design - 2025-12-28T151436.897.png",
    "Untitled design - 2025-12-28T151447.778.png", "Untitled design - 2025-12-28T151457.427.png", "Untitled design - 2025-12-28T151510.071.png", "Untitled design - 2025-12-28T151527.471.png",
    "Untitled design - 2025-12-28T151537.986.png", "Untitled design - 2025-12-28T151548.254.png", "Untitled design - 2025-12-28T151557.573.png", "Untitled design - 2025-12-28T151613.808.png",
    "Untitled design - 2025-12-28T151635.030.png", "Untitled design - 2025-12-28T151645.451.png", "Untitled design - 2025-12-28T151656.302.png", "Untitled design - 2025-12-28T151706.003.png",
    "Untitled design - 2025-12-28T151716.801.png", "Untitled design - 2025-12-28T151744.564.png", "Untitled design - 2025-12-28T151754.671.png", "Untitled design - 2025-12-28T151804.607.png",
    "Untitled design - 2025-12-28T151817.448.png", "Untitled design - 2025-12-28T151831.824.png", "Untitled design - 2025-12-28T151847.438.png", "Untitled design - 2025-12-28T151858.320.png",
    "Untitled design - 2025-12-28T151908.238.png", "Untitled design - 2025-12-28T151920.404.png", "Untitled design - 2025-12-28T151930.244.png", "Untitled design - 2025-12-28T151940.439.png",
    "Untitled design - 2025-12-28T151949.759.png", "Untitled design - 2025-12-28T151959.807.png", "Untitled design - 2026-02-27T003913.064.png"
  ];

  /// <summary>
  /// Taken once from the border catalog's rule keys, in that catalog's order.
  /// </summary>
  public static IReadOnlyList<string> Borders { get; } = LauncherBorderRequirementCatalog.Rules.Select(rule => rule.Key).ToList();

  /// <summary>
  /// Trailing slashes are removed from the base and the name is escaped, so "a b.png" becomes base
  /// + "/style/img/profile pictures/a%20b.png".
  /// </summary>
  public static string BuildProfilePictureUrl(string websiteBaseUrl, string pictureName) =>
    IdentityAssetCatalog.Portrait(pictureName)
    ?? $"{websiteBaseUrl.TrimEnd('/')}/style/img/profile pictures/{Uri.EscapeDataString(pictureName)}";

  /// <summary>
  /// Key "3" falls back to base + "/style/img/global-level-3.png".
  /// </summary>
  public static string BuildBorderUrl(string websiteBaseUrl, string borderKey) =>
    IdentityAssetCatalog.Frame(borderKey)
    ?? $"{websiteBaseUrl.TrimEnd('/')}/style/img/global-level-{Uri.EscapeDataString(borderKey)}.png";

  public static string BuildAvatarSource(string websiteBaseUrl, QuaviRia.Core.Models.ClassicAccountSummary account, string? selectedPicture = null)
  {
    // A non-blank argument overrides the account's saved picture.
    var picture = string.IsNullOrWhiteSpace(selectedPicture) ? account.SelectedPicture : selectedPicture;
    if (!string.IsNullOrWhiteSpace(picture) && !string.Equals(picture, "discord", StringComparison.OrdinalIgnoreCase))
    {
      // The stored image is used for the "uploaded" marker or any name without a dot; with no
      // stored image, the name still goes to the URL builder.
      if (!string.IsNullOrWhiteSpace(account.ProfileImageBase64) && (string.Equals(picture, "uploaded", StringComparison.OrdinalIgnoreCase) || !picture.Contains('.')))
        return account.ProfileImageBase64!;
      return BuildProfilePictureUrl(websiteBaseUrl, picture);
    }

    // Blank or "discord" pictures end up here, trying the Discord avatar first, then the stored
    // image, then the bundled logo.
    var discord = BuildDiscordAvatarUrl(account.DiscordId, account.DiscordAvatarUrl);
    if (!string.IsNullOrWhiteSpace(discord)) return discord;
    return string.IsNullOrWhiteSpace(account.ProfileImageBase64) ? "Assets/Respawn/respawn-logo.png" : account.ProfileImageBase64!;
  }

  /// <summary>
  /// Matches exactly and case-sensitively; BuildBorderMargin trims and lower-cases its value first.
  /// </summary>
  public static bool IsRaisedBorder(string? borderValue) => borderValue switch
  {
    "banana" or "cheese" or "potato" or "wizard" or "cats" or "duck" or "fish" or "frog" or "cucumber" => true,
    _ => false
  };

  public static System.Windows.Thickness BuildBorderMargin(string? borderValue)
  {
    var normalized = string.IsNullOrWhiteSpace(borderValue) ? "1" : borderValue.Trim().ToLowerInvariant();
    // Raised frames extend 33 units above the avatar instead of 22; a blank value is treated as
    // "1", which is not raised.
    return new System.Windows.Thickness(-22, IsRaisedBorder(normalized) ? -33 : -22, -22, -22);
  }

  private static string? BuildDiscordAvatarUrl(string? discordId, string? avatarValue)
  {
    if (string.IsNullOrWhiteSpace(discordId)) return null;
    // Values that are already absolute http, https or data sources are returned unchanged.
    if (!string.IsNullOrWhiteSpace(avatarValue) &&
        (avatarValue.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
         avatarValue.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
         avatarValue.StartsWith("data:", StringComparison.OrdinalIgnoreCase)))
      return avatarValue;

    if (string.IsNullOrWhiteSpace(avatarValue))
    {
      try
      {
        // The default avatar index is the ID shifted right 22 bits, modulo 6: ID 4194304 gives 1,
        // so avatars/1.png. Any failure while parsing falls back to index 0.
        var defaultIndex = (int)((System.Numerics.BigInteger.Parse(discordId) >> 22) % 6);
        return $"https://cdn.discordapp.com/embed/avatars/{defaultIndex}.png";
      }
      catch
      {
        return "https://cdn.discordapp.com/embed/avatars/0.png";
      }
    }

    // Avatar hashes starting with "a_" get a .gif extension, and all others get .png.
    var extension = avatarValue.StartsWith("a_", StringComparison.OrdinalIgnoreCase) ? "gif" : "png";
    return $"https://cdn.discordapp.com/avatars/{discordId}/{avatarValue}.{extension}?size=256";
  }
}
