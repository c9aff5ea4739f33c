/*
 * Keeps the launcher's remembered accounts in a JSON file of username, DPAPI-protected password
 * and last-used time. Every read goes through ReadAsync, which returns the entries newest first.
 * Every write goes through UpdateAsync, which reads, transforms and rewrites the whole file under
 * a single-slot gate. Names are matched trimmed and case-insensitively, so saving a known name
 * replaces it rather than adding a second entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Infrastructure;

namespace QuaviRia.App.Accounts;

/// <summary>
/// The accounts remembered on this machine, most recently used first. Passwords are kept
/// encrypted for the current Windows user (DPAPI) in LauncherRuntimePaths.AccountVaultPath.
/// </summary>
public sealed class LauncherAccountVaultService
{
    /// <summary>
    /// Secret is the Base64 text of the DPAPI-protected UTF-8 password, and LastUsedUtc alone
    /// decides the order ReadAsync returns.
    /// </summary>
    private sealed record Entry(string Username, string Secret, DateTimeOffset LastUsedUtc);

    /// <summary>
    /// Lets one UpdateAsync cycle run at a time, so concurrent saves and touches apply one after
    /// another.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<RememberedLauncherAccount>> LoadAsync() =>
        (await ReadAsync()).Select(entry => new RememberedLauncherAccount { Username = entry.Username }).ToList();

    public async Task<string?> GetPasswordAsync(string username)
    {
        // The first match is the most recently used one, because ReadAsync sorts newest first. No
        // match returns null.
        var entry = (await ReadAsync()).FirstOrDefault(entry => IsSame(entry.Username, username));
        return entry is null
            ? null
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(entry.Secret), null, DataProtectionScope.CurrentUser));
    }

    public Task TouchAsync(string username) =>
        UpdateAsync(entries => entries.Select(entry => IsSame(entry.Username, username) ? entry with { LastUsedUtc = DateTimeOffset.UtcNow } : entry));

    /// <summary>Remembers the account, replacing an older entry of the same name.</summary>
    public Task SaveAsync(string username, string password)
    {
        var secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        // Entries equal under IsSame are dropped before the new one is appended with the current
        // time, so it sorts first on the next read.
        return UpdateAsync(entries => entries.Where(entry => !IsSame(entry.Username, username)).Append(new Entry(username.Trim(), secret, DateTimeOffset.UtcNow)));
    }

    /// <summary>
    /// " Alice " and "alice" count as the same account.
    /// </summary>
    private static bool IsSame(string left, string right) => string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    private async Task<List<Entry>> ReadAsync()
    {
        if (!File.Exists(LauncherRuntimePaths.AccountVaultPath))
        {
            return [];
        }

        await using var stream = File.OpenRead(LauncherRuntimePaths.AccountVaultPath);
        // A file that holds JSON null yields an empty list.
        var entries = await JsonSerializer.DeserializeAsync<List<Entry>>(stream) ?? [];
        return entries.OrderByDescending(entry => entry.LastUsedUtc).ToList();
    }

    private async Task UpdateAsync(Func<IEnumerable<Entry>, IEnumerable<Entry>> change)
    {
        await _gate.WaitAsync();
        try
        {
            var entries = change(await ReadAsync()).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(LauncherRuntimePaths.AccountVaultPath)!);
            await File.WriteAllTextAsync(LauncherRuntimePaths.AccountVaultPath, JsonSerializer.Serialize(entries));
        }
        finally
        {
            _gate.Release();
        }
    }
}

public sealed partial class RememberedLauncherAccount : ObservableObject
{
    public string Username { get; init; } = string.Empty;

    /// <summary>Marks the account signed in now, so the switcher can show it.</summary>
    [ObservableProperty]
    private bool isCurrent;
}
