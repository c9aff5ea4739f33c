/*
 * Loads extra border rules once from an embedded JSON resource; a missing resource or null JSON
 * gives an empty list. Entries marked pending or server-tracked become theme unlocks, which the
 * border catalog places last and never reports as unlocked.
 */
using System.Linq;
using System.Text.Json;

namespace QuaviRia.App.Identity;

public static class NewIdentityFrames
{
  public static IReadOnlyList<BorderRequirementRule> Rules { get; } = Load();

  private static IReadOnlyList<BorderRequirementRule> Load()
  {
    using var stream = typeof(NewIdentityFrames).Assembly.GetManifestResourceStream("QuaviRia.App.Identity.newIdentityFrames.json");
    if (stream is null) return Array.Empty<BorderRequirementRule>();
    var frames = JsonSerializer.Deserialize<Entry[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Array.Empty<Entry>();
    // Requirement text prefers the entry's own text, then "Planned milestone" when pending, then
    // "Level N" above level 1, and otherwise "Available".
    return frames.Select(frame => new BorderRequirementRule
    {
      Key = frame.Level,
      Name = frame.Name,
      Description = frame.Description,
      GlobalLevelNeeded = frame.GlobalLevelNeeded,
    ThemeUnlock = frame.Pending || frame.ServerTracked,
      RequirementText = !string.IsNullOrEmpty(frame.Requirement) ? frame.Requirement : frame.Pending ? "Planned milestone" : frame.GlobalLevelNeeded > 1 ? $"Level {frame.GlobalLevelNeeded}" : "Available",
    }).ToArray();
  }

  private sealed class Entry
  {
    public string Level { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// A level omitted from the JSON defaults to 1.
    /// </summary>
    public int GlobalLevelNeeded { get; set; } = 1;
    public bool Pending { get; set; }
    public bool ServerTracked { get; set; }
    public string Requirement { get; set; } = "";
  }
}
