/*
 * Stores and maintains Allegro marketplace accounts through nopCommerce repositories. Static
 * helpers check whether an account has credentials or a connection, and resolve its currency and
 * language with defaults. The async methods read accounts and match OAuth state strings of the
 * form "accountId:token". Refresh tokens, authorization results and errors are written with
 * targeted LinqToDB column updates, so only the named columns change. Deletion removes an
 * account's listings, category maps, order items and orders before the account row itself.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public class AllegroAccountService
{
    protected readonly IRepository<AllegroAccount> _accountRepository;
    protected readonly IRepository<AllegroCategoryMap> _categoryMapRepository;
    protected readonly IRepository<AllegroListing> _listingRepository;
    protected readonly IRepository<AllegroOrder> _orderRepository;
    protected readonly IRepository<AllegroOrderItem> _orderItemRepository;

    public AllegroAccountService(
        IRepository<AllegroAccount> accountRepository,
        IRepository<AllegroCategoryMap> categoryMapRepository,
        IRepository<AllegroListing> listingRepository,
        IRepository<AllegroOrder> orderRepository,
        IRepository<AllegroOrderItem> orderItemRepository)
    {
        _accountRepository = accountRepository;
        _categoryMapRepository = categoryMapRepository;
        _listingRepository = listingRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
    }

    /// <summary>
    /// False for a null account, or when any of the three credential fields is null, empty or
    /// whitespace.
    /// </summary>
    public static bool HasCredentials(AllegroAccount account)
    {
        return account is not null
            && !string.IsNullOrWhiteSpace(account.ClientId)
            && !string.IsNullOrWhiteSpace(account.ClientSecret)
            && !string.IsNullOrWhiteSpace(account.RefreshToken);
    }

    /// <summary>
    /// Credentials alone are not enough: an account that has never set ConnectedOnUtc counts as not
    /// connected.
    /// </summary>
    public static bool IsConnected(AllegroAccount account)
    {
        return HasCredentials(account) && account.ConnectedOnUtc.HasValue;
    }

    /// <summary>
    /// The stored code is trimmed; a null account or a blank value falls back to the default.
    /// </summary>
    public static string GetCurrencyCode(AllegroAccount account)
    {
        return !string.IsNullOrWhiteSpace(account?.CurrencyCode)
            ? account.CurrencyCode.Trim()
            : AllegroDefaults.DefaultCurrencyCode;
    }

    public static string GetLanguage(AllegroAccount account)
    {
        return !string.IsNullOrWhiteSpace(account?.Language)
            ? account.Language.Trim()
            : AllegroDefaults.DefaultLanguage;
    }

    public virtual async Task<IList<AllegroAccount>> GetAllAccountsAsync(bool activeOnly = false)
    {
        // Sorting runs in the database, while the activeOnly filter runs in memory on the loaded
        // list, where IsConnected executes as ordinary code.
        var accounts = await _accountRepository.Table.OrderBy(account => account.DisplayOrder).ThenBy(account => account.Name).ThenBy(account => account.Id).ToListAsync();
        return activeOnly
            ? accounts.Where(account => account.Active && IsConnected(account)).ToList()
            : accounts;
    }

    public virtual async Task<AllegroAccount> GetAccountByIdAsync(int accountId)
    {
        // An id of zero or below returns null without querying.
        return accountId > 0 ? await _accountRepository.GetByIdAsync(accountId) : null;
    }

    public virtual async Task<AllegroAccount> GetByOAuthStateAsync(string state)
    {
        // The split limit of 2 keeps any later colons in the token, so "12:abc:def" gives account
        // 12 and token "abc:def". A null state becomes an empty string and fails the length check.
        var parts = (state ?? string.Empty).Split(':', 2);
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1]) ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var accountId))
        {
            return null;
        }

        var account = await GetAccountByIdAsync(accountId);
        // The ordinal comparison is case-sensitive. An account with no stored state never matches,
        // even for an empty token.
        return account is not null && !string.IsNullOrEmpty(account.OAuthState) &&
            string.Equals(account.OAuthState, parts[1], StringComparison.Ordinal)
            ? account
            : null;
    }

    public virtual async Task<string> GetRefreshTokenAsync(int accountId)
    {
        // Only the RefreshToken column is read. The result is null when no account has that id.
        return await _accountRepository
            .Table.Where(allegroAccount => allegroAccount.Id == accountId)
            .Select(allegroAccount => allegroAccount.RefreshToken)
            .FirstOrDefaultAsync();
    }

    public virtual async Task UpdateRefreshTokenAsync(int accountId, string refreshToken)
    {
        // An invalid id or a blank token is ignored silently, so a stored token is never
        // overwritten with an empty one.
        if (accountId <= 0 || string.IsNullOrWhiteSpace(refreshToken))
            return;

        await _accountRepository.Table.Where(allegroAccount => allegroAccount.Id == accountId)
            .Set(allegroAccount => allegroAccount.RefreshToken, refreshToken)
            .Set(allegroAccount => allegroAccount.UpdatedOnUtc, DateTime.UtcNow)
            .UpdateAsync();
    }

    /// <summary>
    /// Saves the refresh token of a completed authorization; the account keeps no expiry date, so expiresAt is not stored
    /// </summary>
    public virtual async Task UpdateAuthorizationAsync(int accountId, string refreshToken, DateTime? expiresAt)
    {
        if (accountId <= 0 || string.IsNullOrWhiteSpace(refreshToken))
            return;

        // Clearing OAuthState stops the same state string from matching again in
        // GetByOAuthStateAsync. LastError is cleared along with it.
        await _accountRepository.Table.Where(allegroAccount => allegroAccount.Id == accountId)
            .Set(allegroAccount => allegroAccount.RefreshToken, refreshToken)
            .Set(allegroAccount => allegroAccount.OAuthState, (string)null)
            .Set(allegroAccount => allegroAccount.LastError, (string)null)
            .Set(allegroAccount => allegroAccount.UpdatedOnUtc, DateTime.UtcNow)
            .UpdateAsync();
    }

    public virtual async Task UpdateLastErrorAsync(int accountId, string error)
    {
        if (accountId <= 0)
            return;

        await _accountRepository.Table.Where(allegroAccount => allegroAccount.Id == accountId)
            .Set(allegroAccount => allegroAccount.LastError, CommonHelper.EnsureMaximumLength(error, 4000))
            .Set(allegroAccount => allegroAccount.UpdatedOnUtc, DateTime.UtcNow)
            .UpdateAsync();
    }

    public virtual async Task InsertAccountAsync(AllegroAccount account)
    {
        await _accountRepository.InsertAsync(account);
    }

    public virtual async Task UpdateAccountAsync(AllegroAccount account)
    {
        // Whatever token the caller's object carries is replaced with the stored one, so a
        // full-entity update never changes the refresh token. Token changes go only through the
        // dedicated update methods.
        account.RefreshToken = await GetRefreshTokenAsync(account.Id);
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.UpdateAsync(account);
    }

    public virtual async Task DeleteAccountAsync(AllegroAccount account)
    {
        // A null account throws before anything is deleted.
        ArgumentNullException.ThrowIfNull(account);

        // Dependent rows are removed before the account, so none are left pointing at a deleted
        // id.
        await _listingRepository.DeleteAsync(allegroListing => allegroListing.AccountId == account.Id);

        await _categoryMapRepository.DeleteAsync(allegroCategoryMap => allegroCategoryMap.AccountId == account.Id);
        var orderIds = await _orderRepository.Table.Where(order => order.AccountId == account.Id).Select(order => order.Id).ToListAsync();
        // Item deletes run in batches of up to 1000 order ids to bound each IN list. For example,
        // 2500 orders give three deletes of 1000, 1000 and 500 ids.
        foreach (var chunk in orderIds.Chunk(1000))
        {
            await _orderItemRepository.DeleteAsync(orderItem => chunk.Contains(orderItem.AllegroOrderId));
        }

        // Orders go only after all their items are removed.
        await _orderRepository.DeleteAsync(order => order.AccountId == account.Id);
        await _accountRepository.DeleteAsync(account);
    }
}
