/*
 * Defines the launcher's borders as requirement rules and decides whether an account has earned
 * one. Rules is built once, in three parts: JSON-loaded frames that are not theme unlocks, then
 * the fixed rules written here, then the JSON-loaded theme-unlock frames. IsUnlocked,
 * GetRequirementText and GetDescription all look the key up through Find, so an unknown or blank
 * key gives false, "Locked" or an empty string. IsUnlocked reduces the account's characters to a
 * few maxima and flags. It then requires every requirement check to pass together.
 */
using System.Linq;

namespace QuaviRia.App.Identity;

/// <summary>
/// Holds no mutable state: Rules is fixed at type initialization and also supplies the key list
/// that LauncherIdentityCatalog.Borders exposes.
/// </summary>
public static class LauncherBorderRequirementCatalog
{
  /// <summary>
  /// Order matters because Find takes the first match, so a JSON-loaded non-theme frame with the
  /// same key as a rule written below would hide that rule. Rules with globalLevelNeeded 999 plus
  /// the Blood Moon or theme flag fail IsUnlocked through those flags, whatever the account's
  /// level.
  /// </summary>
  public static IReadOnlyList<BorderRequirementRule> Rules { get; } =
  [
    .. NewIdentityFrames.Rules.Where(rule => !rule.ThemeUnlock),
    Rule("1",  "Bronze",             "Level 1",               "Reach Global Level 1",   globalLevelNeeded: 1),
    Rule("romania","Romania","Available","Romania themed border",globalLevelNeeded:1),
    Rule("china","China","Available","China themed border",globalLevelNeeded:1),
    Rule("br","Brasil","Available","Brasil themed border",globalLevelNeeded:1),
    Rule("us","United States","Available","United States themed border",globalLevelNeeded:1),
    Rule("ru","Russia","Available","Russia themed border",globalLevelNeeded:1),
    Rule("serbia","Serbia","Available","Serbia themed border",globalLevelNeeded:1),
    Rule("india","India","Available","India themed border",globalLevelNeeded:1),
    Rule("banana","Banana","Available","Banana themed border",globalLevelNeeded:1),
    Rule("cats","Cats","Available","Cats themed border",globalLevelNeeded:1),
    Rule("cheese","Cheese","Available","Cheese themed border",globalLevelNeeded:1),
    Rule("cucumber","Cucumber","Available","Cucumber themed border",globalLevelNeeded:1),
    Rule("duck","Duck","Available","Duck themed border",globalLevelNeeded:1),
    Rule("fish","Fish","Available","Fish themed border",globalLevelNeeded:1),
    Rule("frog","Frog","Available","Frog themed border",globalLevelNeeded:1),
    Rule("potato","Potato","Available","Potato themed border",globalLevelNeeded:1),
    Rule("wizard","Wizard","Available","Wizard themed border",globalLevelNeeded:1),
    Rule("2",  "Silver",             "Level 2",               "Reach Global Level 2",   globalLevelNeeded: 2),
    Rule("3",  "Gold",               "Level 3",               "Reach Global Level 3",   globalLevelNeeded: 3),
    Rule("4",  "Diamond",            "Level 5",               "Reach Global Level 5",   globalLevelNeeded: 5),
    Rule("12", "Expert",             "Level 10",              "Reach Global Level 10",  globalLevelNeeded: 10),
    Rule("65", "Adept",              "Level 15",              "Reach Global Level 15",  globalLevelNeeded: 15),
    Rule("66", "Sage",               "Level 20",              "Reach Global Level 20",  globalLevelNeeded: 20),
    Rule("51", "Virtuoso",           "Level 25",              "Reach Global Level 25",  globalLevelNeeded: 25),
    Rule("52", "Luminary",           "Level 30",              "Reach Global Level 30",  globalLevelNeeded: 30),
    Rule("53", "Paragon",            "Level 35",              "Reach Global Level 35",  globalLevelNeeded: 35),
    Rule("54", "Sovereign",          "Level 40",              "Reach Global Level 40",  globalLevelNeeded: 40),
    Rule("55", "Apex",               "Level 45",              "Reach Global Level 45",  globalLevelNeeded: 45),
    Rule("56", "Archon",             "Level 50",              "Reach Global Level 50",  globalLevelNeeded: 50),
    Rule("57", "Exalted",            "Level 55",              "Reach Global Level 55",  globalLevelNeeded: 55),
    Rule("58", "Radiant",            "Level 60",              "Reach Global Level 60",  globalLevelNeeded: 60),
    Rule("59", "Supreme",            "Level 65",              "Reach Global Level 65",  globalLevelNeeded: 65),
    Rule("60", "Zenith",             "Level 70",              "Reach Global Level 70",  globalLevelNeeded: 70),
    Rule("61", "Cosmic",             "Level 75",              "Reach Global Level 75",  globalLevelNeeded: 75),
    Rule("62", "Eternal",            "Level 80",              "Reach Global Level 80",  globalLevelNeeded: 80),
    Rule("63", "Divine",             "Level 85",              "Reach Global Level 85",  globalLevelNeeded: 85),
    Rule("64", "Omnipotent",         "Level 90",              "Reach Global Level 90",  globalLevelNeeded: 90),
    Rule("49", "Transcendent",       "Level 95",              "Reach Global Level 95",  globalLevelNeeded: 95),
    Rule("50", "Ascendant",          "Level 100",             "Reach Global Level 100", globalLevelNeeded: 100),
    Rule("5",  "Platinum",           "500 Hours",             "Play for 500 hours",     hoursNeeded: 500),
    Rule("6",  "Master",             "1000 Hours",            "Play for 1000 hours",    hoursNeeded: 1000),
    Rule("7",  "Grandmaster",        "2000 Hours",            "Play for 2000 hours",    hoursNeeded: 2000),
    Rule("14", "Elite",              "3000 Hours",            "Play for 3000 hours",    hoursNeeded: 3000),
    Rule("13", "Veteran",            "4000 Hours",            "Play for 4000 hours",    hoursNeeded: 4000),
    Rule("17", "Legend",             "5000 Hours",            "Play for 5000 hours",    hoursNeeded: 5000),
    Rule("23", "Immortal",           "7000 Hours",            "Play for 7000 hours",    hoursNeeded: 7000),
    Rule("21", "Eternal Hours",      "10000 Hours",           "Play for 10000 hours",   hoursNeeded: 10000),
    Rule("29", "Timeless",           "15000 Hours",           "Play for 15000 hours",   hoursNeeded: 15000),
    Rule("30", "Infinite",           "20000 Hours",           "Play for 20000 hours",   hoursNeeded: 20000),
    Rule("8",  "Challenger",         "100 Kills",             "Get 100 PvP kills",      killsNeeded: 100),
    Rule("9",  "Warrior",            "500 Kills",             "Get 500 PvP kills",      killsNeeded: 500),
    Rule("19", "Slayer",             "1000 Kills",            "Get 1000 PvP kills",     killsNeeded: 1000),
    Rule("25", "Destroyer",          "2000 Kills",            "Get 2000 PvP kills",     killsNeeded: 2000),
    Rule("10", "Survivor",           "100 Deaths",            "Die 100 times",          deathsNeeded: 100),
    Rule("28", "Fallen",             "500 Deaths",            "Die 500 times",          deathsNeeded: 500),
    Rule("11", "Awakened",           "Level 50 Char",         "Reach character level 50", characterLevelNeeded: 50),
    Rule("18", "Ascended",           "Ascended Char",         "Ascend any character",   ascensionRequired: true),
    Rule("20", "Transcendent Ascension","Ascended Lv100",     "Reach level 100 on an ascended character", ascensionRequired: true, ascendedLevelNeeded: 100),
    Rule("24", "Perfected",          "Reach 150",             "Reach total level 150 on any character", characterLevelNeeded: 150),
    Rule("16", "VIP",                "VIP 1",                 "Reach VIP level 1",      vipRequired: 1),
    Rule("15", "Wealthy",            "500,000 Gold",          "Hold 500,000 gold",      goldNeeded: 500_000d),
    Rule("22", "Rich",               "2,000,000 Gold",        "Hold 2,000,000 gold",    goldNeeded: 2_000_000d),
    Rule("26", "Lumeneer",           "10,000 Lumen",          "Hold 10,000 Lumen",      lumenNeeded: 10_000d),
    Rule("27", "Blood Moon",         "Blood Moon Event",      "Earned from the Blood Moon event", globalLevelNeeded: 999, bloodMoonRequired: true),
    Rule("31", "Horde Emblem",       "WoW Theme",             "World of Warcraft themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("32", "Alliance Crest",     "WoW Theme",             "World of Warcraft themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("33", "Frozen Throne",      "WoW Theme",             "Lich King themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("34", "Fel Corruption",     "WoW Theme",             "Fel magic themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("35", "Elven Rivendell",    "LotR Theme",            "Lord of the Rings Elven themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("36", "Dwarven Moria",      "LotR Theme",            "Dwarven Moria themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("37", "Mordor Forge",       "LotR Theme",            "Dark Mordor themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("38", "Shire Bloom",        "LotR Theme",            "Peaceful Shire themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("39", "Dragonborn Flame",   "D&D Theme",             "Dungeons & Dragons Dragonborn themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("40", "Mind Flayer's Grasp","D&D Theme",             "Mind Flayer themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("41", "Beholder's Eye",     "D&D Theme",             "Beholder themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("42", "Lich's Phylactery",  "D&D Theme",             "Lich themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("43", "Daedric Sigil",      "TES Theme",             "Elder Scrolls Daedric themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("44", "Nordic Carving",     "TES Theme",             "Nordic themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("45", "Imperial Ruby",      "TES Theme",             "Imperial themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("46", "Sigmarite Gold",     "WH Theme",              "Warhammer Sigmar themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("47", "Skull Throne",       "WH Theme",              "Chaos themed border", globalLevelNeeded: 999, themeUnlock: true),
    Rule("48", "Ultramar",           "WH Theme",              "Ultramarines themed border", globalLevelNeeded: 999, themeUnlock: true),
    .. NewIdentityFrames.Rules.Where(rule => rule.ThemeUnlock),
  ];

  /// <summary>
  /// Blank or null keys return null without searching; otherwise the key is trimmed and compared
  /// case-insensitively, so " Romania " finds the rule keyed "romania".
  /// </summary>
  public static BorderRequirementRule? Find(string? borderKey) =>
    string.IsNullOrWhiteSpace(borderKey) ? null : Rules.FirstOrDefault(rule => string.Equals(rule.Key, borderKey.Trim(), StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// Returns false for an unknown key or a null account before any account data is read.
  /// </summary>
  public static bool IsUnlocked(string borderKey, QuaviRia.Core.Models.ClassicAccountSummary? account)
  {
    var rule = Find(borderKey);
    if (rule is null) return false;
    if (account is null) return false;
    // With no roles these stay 0 and false, so only rules whose character and ascension
    // requirements are zero or unset can pass.
    var maxCharLevel = 0;
    var maxAscendedLevel = 0;
    var hasAscended = false;
    var hasLevel150 = false;
    // Each role is visited once and only maxima and flags are kept, so the order of roles does not
    // change the result.
    foreach (var role in account.Roles)
    {
      // An ascended character counts 150 levels above its own, so an ascended level-20 role gives
      // 170 and clears both the level-50 and level-150 character checks.
      var adjusted = role.Level + (role.Ascended ? 150 : 0);
      maxCharLevel = Math.Max(maxCharLevel, adjusted);
      if (role.Ascended)
      {
        hasAscended = true;
        // Any ascended role satisfies the level-150 check regardless of its own level, since its
        // adjusted level is at least 150.
        hasLevel150 = true;
        // The ascended-level rule uses the unadjusted level: an ascended role at level 100 gives
        // 100 here, which meets AscendedLevelNeeded 100.
        maxAscendedLevel = Math.Max(maxAscendedLevel, role.Level);
      }
      // For a role that is not ascended the adjusted level equals its level, so this marks
      // characters at 150 or above.
      if (role.Level >= 150 || adjusted >= 150)
        hasLevel150 = true;
    }
    // A zero requirement passes these comparisons for any non-negative total, which is how a rule
    // leaves a counter unconstrained.
    var levelOk = account.GlobalLevel >= rule.GlobalLevelNeeded;
    var hoursOk = account.OnlineHours >= rule.HoursNeeded;
    var killsOk = account.Kills >= rule.KillsNeeded;
    var vipOk = account.VipLevel >= rule.VipRequired;
    var deathsOk = account.Deaths >= rule.DeathsNeeded;
    // A requirement of exactly 150 uses the flag built above; any other value is compared with the
    // highest adjusted level, and 0 always passes because maxCharLevel starts at 0.
    var charOk = rule.CharacterLevelNeeded == 150 ? hasLevel150 : maxCharLevel >= rule.CharacterLevelNeeded;
    // An unset flag passes; a set flag needs at least one ascended role.
    var ascOk = !rule.AscensionRequired || hasAscended;
    var ascLevelOk = rule.AscendedLevelNeeded == 0 || maxAscendedLevel >= rule.AscendedLevelNeeded;
    // Gold and Lumen treat a non-positive amount as no requirement, so the account values only
    // matter when the rule names an amount.
    var goldOk = rule.GoldNeeded <= 0 || account.Gold >= rule.GoldNeeded;
    var lumenOk = rule.LumenNeeded <= 0 || account.Lumen >= rule.LumenNeeded;
    // When the join-date flag is set, a missing JoinedAtUtc makes the comparison null and the
    // check fails.
    var dateOk = !rule.Joined2025Required || account.JoinedAtUtc?.Year == 2025;
    // No account field is consulted for these two flags, so a rule that sets either is never
    // reported unlocked here.
    var bloodMoonOk = !rule.BloodMoonRequired;
    var themeOk = !rule.ThemeUnlock;
    // All checks must hold at once; for example rule "4" needs GlobalLevel of at least 5, while
    // its zero counters pass automatically.
    return levelOk && hoursOk && killsOk && vipOk && deathsOk && charOk && ascOk
        && ascLevelOk && goldOk && lumenOk && dateOk && bloodMoonOk && themeOk;
  }

  /// <summary>
  /// Unknown or blank keys show "Locked" as their requirement text and an empty description.
  /// </summary>
  public static string GetRequirementText(string? borderKey) => Find(borderKey)?.RequirementText ?? "Locked";
  public static string GetDescription(string? borderKey) => Find(borderKey)?.Description ?? string.Empty;

  /// <summary>
  /// Builds a rule from named arguments. globalLevelNeeded defaults to 1, so the hour, kill, gold
  /// and other milestone rules above also demand Global Level 1, while every other requirement
  /// defaults to off.
  /// </summary>
  private static BorderRequirementRule Rule(
    string key, string name, string requirementText, string description,
    int globalLevelNeeded = 1, long hoursNeeded = 0, int killsNeeded = 0, int vipRequired = 0,
    int deathsNeeded = 0, int characterLevelNeeded = 0, bool ascensionRequired = false,
    int ascendedLevelNeeded = 0,
    double goldNeeded = 0, double lumenNeeded = 0, bool joined2025Required = false,
    bool bloodMoonRequired = false, bool themeUnlock = false) => new()
    {
      Key = key, Name = name, RequirementText = requirementText, Description = description,
      GlobalLevelNeeded = globalLevelNeeded, HoursNeeded = hoursNeeded,
      KillsNeeded = killsNeeded, VipRequired = vipRequired, DeathsNeeded = deathsNeeded,
      CharacterLevelNeeded = characterLevelNeeded, AscensionRequired = ascensionRequired,
      AscendedLevelNeeded = ascendedLevelNeeded, GoldNeeded = goldNeeded, LumenNeeded = lumenNeeded,
      Joined2025Required = joined2025Required, BloodMoonRequired = bloodMoonRequired, ThemeUnlock = themeUnlock,
    };
}
