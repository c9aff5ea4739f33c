namespace QuaviRia.App.ViewModels;

/// <summary>
/// The profile identity only decorates the account, so a failed lookup yields null and the
/// account refresh goes on without it. Cancellation still ends the refresh.
/// </summary>
internal static class LoginIdentityEnrichment
{
    public static async Task<T?> TryAsync<T>(Func<CancellationToken, Task<T?>> lookup, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            return await lookup(cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
