/*
 * Exercises the account client's login, account summary and news calls against stub account data,
 * checking both the parsed results and that server error messages come through as exception
 * messages. The last test counts stub requests to show that two launcher services are refused
 * without any network call.
 */
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using Xunit;

namespace QuaviRia.Tests;

/// <summary>Runs against stubs/AccountServer/users.json through the proxy AccountStandIn sets up.</summary>
public class AccountTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own client and
    /// untouched default settings.
    /// </summary>
    private readonly ClassicApiService api = new();
    private readonly LauncherSettings settings = new();

    [Fact]
    public async Task LoginReturnsTheTokenAndAccount()
    {
        var login = await api.LoginAsync(settings, "wanderer", "jade-531");
        // The token is checked only for its shape: exactly 48 uppercase hex digits.
        Assert.Matches("^[0-9A-F]{48}$", login.AccessToken);
        Assert.Equal("wanderer", login.Account.Username);
        // Role names are compared in order, so the client must keep the order in which the stub
        // returns them.
        Assert.Equal(["Mistblade", "Lotusveil"], login.Account.Roles.Select(role => role.Name));
    }

    [Fact]
    public async Task AccountSummaryAnswersForTheToken()
    {
        var login = await api.LoginAsync(settings, "ironpeak", "summit-7");
        var account = await api.GetAccountSummaryAsync(settings, login.AccessToken);
        Assert.Equal("ironpeak", account.Username);
        Assert.Equal("Stonewake", Assert.Single(account.Roles).Name);
    }

    [Fact]
    public async Task NewsReturnsTheServersItems()
    {
        // Offset 1 skips the first news item and limit 2 takes the next two, so only those two
        // titles are expected.
        var news = await api.GetPatchNotesAsync(settings, limit: 2, offset: 1);
        Assert.Equal(["Winter festival", "Server maintenance"], news.Select(item => item.Title));
    }

    [Fact]
    public async Task WrongPasswordAndUnknownTokenFailWithTheServersMessage()
    {
        // ThrowsAnyAsync also accepts subclasses of InvalidOperationException, but the message
        // must still be the stub's text unchanged.
        var login = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => api.LoginAsync(settings, "wanderer", "jade-530"));
        Assert.Equal("No active account found with the given credentials.", login.Message);
        var account = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => api.GetAccountSummaryAsync(settings, "unknown"));
        Assert.Equal("Given token not valid for any token type.", account.Message);
    }

    [Fact]
    public async Task ServicesOutsideTheAllowListAreRefusedLocally()
    {
        // The stub's request count is read before the calls and compared after them, so both
        // refusals must happen in the client without a request being sent.
        var before = AccountStandIn.Server.RequestCount;
        var shop = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => api.GetShopItemsAsync(settings, "token"));
        var battlePass = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => api.GetBattlePassSummaryAsync(settings, "token"));
        Assert.All([shop, battlePass], error => Assert.Equal("Respawn does not provide this launcher service.", error.Message));
        Assert.Equal(before, AccountStandIn.Server.RequestCount);
    }
}
