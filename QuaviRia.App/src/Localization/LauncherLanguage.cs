/*
 * Translates launcher text into the selected language from a JSON catalog embedded in the
 * assembly. The catalog is keyed by English source text and holds one translation per non-English
 * code. One shared instance loads the catalog once and indexes it by short hash keys. It also
 * compiles each entry containing {n} placeholders into an anchored regex, so formatted runtime
 * strings can still be translated. A lookup tries the exact text first, then the templates, and
 * otherwise returns the input; when the audit variable is set, untranslated text is appended to a
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaviRia.App.Localization;

public sealed class LauncherLanguage : INotifyPropertyChanged
{
    /// <summary>
    /// Order matters: each catalog array holds translations for the codes after "en" in this order,
    /// so "ru" reads index 0 and "fr" reads index 6.
    /// </summary>
    public static readonly string[] Codes = ["en", "ru", "es", "de", "zh", "pt", "vi", "fr"];
    public static LauncherLanguage Current { get; } = new();
    /// <summary>
    /// Read once; when it is unset, misses are never written and English text skips template
    /// matching.
    /// </summary>
    private static readonly string? AuditPath = Environment.GetEnvironmentVariable("RESPAWN_LANGUAGE_AUDIT");
    private string language = "en";

    // Translations are looked up by English source text, which can also be addressed through
    // stable hashed keys; the source text remains the fallback when a translation is missing.
    private readonly Dictionary<string, string[]> messages;
    /// <summary>
    /// Maps each KeyFor hash back to its English source text, so the indexer accepts either form.
    /// </summary>
    private readonly Dictionary<string, string> keys;
    /// <summary>
    /// Entries are sorted longest source text first, so a more specific template wins over a
    /// shorter one that would also match. Arguments holds the placeholder numbers in capture-group
    /// order.
    /// </summary>
    private readonly List<(Regex Pattern, int[] Arguments, string[] Translations)> templates;
    private readonly HashSet<string> recordedMisses = [];

    private LauncherLanguage()
    {
        using var stream = typeof(LauncherLanguage).Assembly.GetManifestResourceStream("QuaviRia.App.Localization.messages.json")
            ?? throw new InvalidOperationException("Missing launcher language catalog.");
        messages = JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)!;
        keys = messages.Keys.ToDictionary(KeyFor, text => text);
        templates = messages.Where(pair => Regex.IsMatch(pair.Key, @"\{\d+\}"))
            .OrderByDescending(pair => pair.Key.Length).Select(pair =>
            {
                List<int> arguments = [];
                // Escaping turns "{0}" into "\{0}", and the replacement swaps that for a lazy
                // capture group. For example, "Downloaded {0} of {1}" gives an anchored pattern
                // with two groups and Arguments [0, 1].
                var pattern = @"\A" + Regex.Replace(Regex.Escape(pair.Key), @"\\\{(\d+)\}", match =>
                {
                    arguments.Add(int.Parse(match.Groups[1].Value));
                    return "(.+?)";
                }) + @"\z";
                // The 25 ms timeout bounds each match attempt; Translate treats a timeout as no
                // match.
                return (new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(25)), arguments.ToArray(), pair.Value);
            }).ToList();
    }

    /// <summary>
    /// Unknown or null codes become "en", so Array.IndexOf in Translate always finds the language.
    /// </summary>
    public static string Normalize(string? value) => Codes.Contains(value) ? value! : "en";

    public string Language
    {
        get => language;
        set
        {
            var next = Normalize(value);
            if (next == language) return;
            language = next;
            PropertyChanged?.Invoke(this, new(nameof(Language)));
            // "Item[]" tells WPF to re-read every indexer binding, which refreshes all translated
            // text at once.
            PropertyChanged?.Invoke(this, new("Item[]"));
        }
    }

    /// <summary>
    /// "k" plus the first 12 lowercase hex digits of the SHA-256 of the UTF-8 text gives a
    /// 13-character key that is the same for identical text.
    /// </summary>
    public static string KeyFor(string text) => "k" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant();

    /// <summary>Resolves a stable catalog key, or the source text itself, in the active language.</summary>
    public string this[string key] => Translate(keys.GetValueOrDefault(key, key));

    public string Translate(string text)
    {
        var translationIndex = Array.IndexOf(Codes, language) - 1;
        if (messages.TryGetValue(text, out var translations))
        {
            if (translationIndex < 0) return text;
            if (translationIndex < translations.Length && !string.IsNullOrEmpty(translations[translationIndex])) return translations[translationIndex];
            RecordMiss(text);
            return text;
        }
        // In English, templates are only checked when missing strings are being recorded.
        if (translationIndex < 0 && AuditPath is null) return text;
        // Long text is not matched against templates and stays exact.
        if (text.Length > 2048) return text;
        foreach (var template in templates)
        {
            Match match;
            try
            {
                match = template.Pattern.Match(text);
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            if (!match.Success) continue;

            var values = new Dictionary<int, string>();
            for (var index = 0; index < template.Arguments.Length; index++) values[template.Arguments[index]] = match.Groups[index + 1].Value;
            if (translationIndex < 0) return text;
            if (translationIndex >= template.Translations.Length || string.IsNullOrEmpty(template.Translations[translationIndex]))
            {
                RecordMiss(text);
                return text;
            }

            // Tokens in the translation are filled from the captures by number, so a translation
            // can reorder them; a token number missing from the source stays as written.
            return Regex.Replace(template.Translations[translationIndex], @"\{(\d+)\}", token => values.GetValueOrDefault(int.Parse(token.Groups[1].Value), token.Value));
        }

        RecordMiss(text);
        return text;
    }

    // Audit mode writes each missing visible string once, one JSON string per line.
    private void RecordMiss(string text)
    {
        if (AuditPath is null || string.IsNullOrWhiteSpace(text)) return;
        lock (recordedMisses)
        {
            // The set writes each text at most once per process, and the lock keeps concurrent
            // misses from duplicating or interleaving lines.
            if (!recordedMisses.Add(text)) return;
            try { File.AppendAllText(AuditPath, JsonSerializer.Serialize(text) + Environment.NewLine); }
            catch (IOException) { }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
