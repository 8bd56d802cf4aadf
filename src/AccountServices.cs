/*
 * Fetches the signed-in user, the watermark wallet and the billing plan catalogue for the Account
 * Center, and checks each result before handing it on. V4AccountServices routes user and wallet
 * reads through delegates, which default to AccountClient and WatermarkRemovalApi, then runs
 * ValidateUser or ValidateWallet on whatever comes back. PlansAsync downloads the catalogue with a
 * 64000-byte cap, parses it as JSON and passes it to ReadCatalog, which enforces structure and
 * pricing rules. Every rejected response becomes an IOException carrying a user-facing message. A
 * no-network variant fails every async call for diagnostic mode, and the two records carry the
 * accepted plans.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>Account and wallet snapshots used only by the Account Center.</summary>
internal sealed class V4AccountServices : IV4AccountService
{
    internal static readonly Uri LicenseCheckout = new("https://portal.example/assets/checkout.html");
    internal static readonly Uri WalletCheckout = new("https://portal.example/assets/checkout.html?purpose=watermark");
    /// <summary>The billing catalogue; VIDEOWORKBENCH_PORTAL_BASE names another host for it (for example a server on this machine).</summary>
    internal static readonly string PlansEndpoint = (Environment.GetEnvironmentVariable("VIDEOWORKBENCH_PORTAL_BASE") is { Length: > 0 } address ? address.TrimEnd('/') + "/" : "https://portal.example/") + "api/billing/plans";
    /// <summary>
    /// One client is reused by every instance that is not given its own. Redirects are off, so a
    /// 3xx reply is not followed and is rejected as a non-success status. Connections open within
    /// 10 seconds, whole requests end after 25 seconds, and pooled connections are replaced after a
    /// minute.
    /// </summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        AllowAutoRedirect = false
    }) { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// CurrentUser is null here, and each async member returns an already-faulted task holding an
    /// IOException. Callers therefore see the same exception type they get from a failed network
    /// read.
    /// </summary>
    private sealed class NoNetworkService : IV4AccountService
    {
        public AccountUser CurrentUser => null;
        public Task<AccountUser> RefreshAuthorizationAsync(CancellationToken token) =>
            Task.FromException<AccountUser>(new IOException("诊断模式未注入账户服务，未读取真实登录信息。"));
        public Task<WatermarkWallet> WalletAsync(CancellationToken token) =>
            Task.FromException<WatermarkWallet>(new IOException("诊断模式未注入余额服务，未访问官网。"));
        public Task<V4AccountCatalog> PlansAsync(string purpose, CancellationToken token) =>
            Task.FromException<V4AccountCatalog>(new IOException("诊断模式未注入套餐服务，未访问官网。"));
    }

    private readonly HttpClient client;
    private readonly Func<AccountUser> currentUser;
    private readonly Func<CancellationToken, Task<AccountUser>> refreshAuthorization;
    private readonly Func<CancellationToken, Task<WatermarkWallet>> wallet;

    internal V4AccountServices(HttpClient client = null, Func<AccountUser> currentUser = null,
                               Func<CancellationToken, Task<AccountUser>> refreshAuthorization = null,
                               Func<CancellationToken, Task<WatermarkWallet>> wallet = null)
    {
        // Each null argument falls back to a production default, so tests can replace any one
        // dependency on its own.
        this.client = client ?? Shared;
        this.currentUser = currentUser ?? (() => AccountClient.User);
        this.refreshAuthorization = refreshAuthorization ?? RefreshExistingAccountAsync;
        this.wallet = wallet ?? (token => new WatermarkRemovalApi().WalletAsync(token));
    }

    /// <summary>
    /// The delegate is invoked on every read, so the value is never cached by this class.
    /// </summary>
    public AccountUser CurrentUser => currentUser();

    /// <summary>Calls the existing authorization-validation path; it cannot bind or repair membership.</summary>
    public async Task<AccountUser> RefreshAuthorizationAsync(CancellationToken token)
    {
        // Injected delegates are validated too, so a test double cannot return a user that
        // production code would reject.
        var user = await refreshAuthorization(token);
        ValidateUser(user);
        return user;
    }

    /// <summary>
    /// A successful validation that leaves AccountClient.User null becomes
    /// UnauthorizedAccessException rather than IOException, which lets callers tell a lost login
    /// apart from bad data.
    /// </summary>
    private static async Task<AccountUser> RefreshExistingAccountAsync(CancellationToken token)
    {
        await AccountClient.ValidateAsync(token);
        return AccountClient.User ?? throw new UnauthorizedAccessException("账号登录状态需要重新确认，请保存任务后重新登录。");
    }

    public async Task<WatermarkWallet> WalletAsync(CancellationToken token)
    {
        var value = await wallet(token);
        ValidateWallet(value);
        return value;
    }

    /// <summary>The website catalogue itself supplies payment readiness and account prices; nothing is cached for guessing.</summary>
    public async Task<V4AccountCatalog> PlansAsync(string purpose, CancellationToken token)
    {
        // An unsupported purpose is rejected before any request is built, so only the two known
        // values ever reach the query string.
        if (purpose is not ("license" or "watermark"))
            throw new ArgumentException("请选择授权套餐或去水印充值。", nameof(purpose));
        using var request = new HttpRequestMessage(HttpMethod.Get, PlansEndpoint + "?purpose=" + purpose);
        HttpResponseMessage sent;
        try
        {
            // ResponseHeadersRead returns once headers arrive, which lets the body be streamed and
            // capped below instead of buffered whole. Only HttpRequestException is wrapped, so
            // cancellation and timeouts propagate unchanged.
            sent = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        }
        catch (HttpRequestException exception)
        {
            throw new IOException("无法读取官网套餐，请检查网络后重试。", exception);
        }
        using HttpResponseMessage response = sent;
        if (!response.IsSuccessStatusCode)
            throw new IOException($"官网套餐暂时未能读取（HTTP {(int)response.StatusCode}），可稍后刷新或打开官网记录。");
        // A declared length over the cap fails before any body is read. When the header is absent
        // the length is null, the check is skipped, and the streaming cap below still applies.
        long? length = response.Content.Headers.ContentLength;
        if (length is > 64000)
            throw new IOException("官网套餐响应过大，未采用这份价格。");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var bytes = new byte[8192];
        while (true)
        {
            int count = await stream.ReadAsync(bytes, token);
            if (count == 0) break;
            // The cap counts cumulative bytes. For example, with 60000 bytes already buffered, an
            // 8192-byte read gives 68192, which is over 64000 and throws before the write.
            if (buffer.Length + count > 64000)
                throw new IOException("官网套餐响应过大，未采用这份价格。");
            await buffer.WriteAsync(bytes.AsMemory(0, count), token);
        }
        // Only JsonException is wrapped here. IOExceptions thrown by ReadCatalog pass through with
        // their own messages.
        try
        {
            using JsonDocument document = JsonDocument.Parse(buffer.ToArray());
            return ReadCatalog(purpose, document.RootElement);
        }
        catch (JsonException exception)
        {
            throw new IOException("官网套餐格式未通过检查，未采用这份价格。", exception);
        }
    }

    internal static V4AccountCatalog ReadCatalog(string purpose, JsonElement root)
    {
        // The root must be an object holding a boolean "ready" and a "plans" array of 1 to 12
        // entries. A missing field fails in the same way as a wrong type.
        if (purpose is not ("license" or "watermark")
            || root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("ready", out JsonElement ready)
            || ready.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !root.TryGetProperty("plans", out JsonElement plans)
            || plans.ValueKind != JsonValueKind.Array
            || plans.GetArrayLength() is < 1 or > 12)
            throw new IOException("官网支付状态或套餐清单不完整，未采用这份价格。");
        var values = new List<V4AccountPlan>();
        foreach (JsonElement item in plans.EnumerateArray())
        {
            // Each plan needs every field with the right JSON type. The currency must be exactly
            // "CNY", the amount must be a positive whole number of fen, and the discount must be 0
            // to 99. The price string must equal amount / 100 as a decimal: amount 2990 matches
            // "29.90" and also "29.9". AllowDecimalPoint alone rejects signs, spaces and thousands
            // separators.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("id", out JsonElement id) || id.ValueKind != JsonValueKind.String
                || !item.TryGetProperty("title", out JsonElement title) || title.ValueKind != JsonValueKind.String
                || !item.TryGetProperty("months", out JsonElement monthsElement) || monthsElement.ValueKind != JsonValueKind.Number || !monthsElement.TryGetInt32(out int months)
                || !item.TryGetProperty("amount", out JsonElement amountElement) || amountElement.ValueKind != JsonValueKind.Number || !amountElement.TryGetInt64(out long amount) || amount <= 0
                || !item.TryGetProperty("currency", out JsonElement currency) || currency.ValueKind != JsonValueKind.String || currency.GetString() != "CNY"
                || !item.TryGetProperty("price", out JsonElement price)
                || price.ValueKind != JsonValueKind.String
                || !decimal.TryParse(price.GetString(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal yuan)
                || yuan != amount / 100m
                || !item.TryGetProperty("discount_percent", out JsonElement discount)
                || discount.ValueKind != JsonValueKind.Number || !discount.TryGetInt32(out int discountPercent)
                || discountPercent is < 0 or >= 100)
                throw new IOException("官网套餐金额、币种或期限未通过检查，未采用这份价格。");
            string planId = id.GetString();
            string name = title.GetString();
            // Ids must be 1 to 32 characters of lowercase letters, digits, '_' or '-'. Titles must
            // be non-blank, at most 80 characters and free of control characters. A repeated id
            // rejects the whole catalogue.
            if (!Regex.IsMatch(planId, "^[a-z0-9_-]{1,32}$") || string.IsNullOrWhiteSpace(name) || name.Length > 80 || name.Any(char.IsControl) || values.Any(plan => plan.Id == planId))
                throw new IOException("官网套餐编号或名称无效，未采用这份价格。");
            // License plans may only be "monthly" with 1 month or "yearly" with 12 months.
            if (purpose == "license" &&
                (planId is not ("monthly" or "yearly") || months != (planId == "monthly" ? 1 : 12)))
                throw new IOException("官网套餐用途或使用期限不一致，未采用这份价格。");
            // Wallet top-ups carry 0 months, an id starting with "wallet" (ordinal comparison),
            // and an extra "purpose" field equal to "wallet".
            if (purpose == "watermark" && (months != 0 || !planId.StartsWith("wallet", StringComparison.Ordinal) ||
                !item.TryGetProperty("purpose", out JsonElement dedicated) || dedicated.ValueKind != JsonValueKind.String || dedicated.GetString() != "wallet"))
                throw new IOException("官网套餐用途或使用期限不一致，未采用这份价格。");
            values.Add(new V4AccountPlan(planId, name, months, amount, discountPercent));
        }
        if (purpose == "license")
        {
            // A license catalogue must contain exactly the monthly and yearly plans. Duplicates
            // were already rejected, so Single below cannot throw.
            if (values.Count != 2 || !values.Any(plan => plan.Id == "monthly") || !values.Any(plan => plan.Id == "yearly"))
                throw new IOException("官网月付或年付套餐缺失，未采用这份价格。");
            V4AccountPlan monthly = values.Single(plan => plan.Id == "monthly");
            V4AccountPlan yearly = values.Single(plan => plan.Id == "yearly");
            // The monthly plan carries no discount, and the yearly amount must equal twelve months
            // minus the yearly discount, rounded half away from zero. For example, 3000 fen
            // monthly at a 20% discount gives 3000 × 12 × 80 / 100 = 28800 fen.
            if (monthly.DiscountPercent != 0 || Math.Round(monthly.AmountFen * 12m * (100 - yearly.DiscountPercent) / 100m, 0, MidpointRounding.AwayFromZero) != yearly.AmountFen)
                throw new IOException("官网年付金额与折扣说明不一致，未采用这份价格。");
        }
        // Plans are returned cheapest first. "ready" is passed through as given and does not
        // affect validation.
        return new V4AccountCatalog(purpose, ready.GetBoolean(), values.OrderBy(plan => plan.AmountFen).ToArray());
    }

    internal static void ValidateUser(AccountUser user)
    {
        // The username must be non-blank, at most 32 characters and free of control characters.
        // ExpiresAt must lie between 0 and 253402300799 inclusive.
        if (user is null || string.IsNullOrWhiteSpace(user.Username) || user.Username.Length > 32 || user.Username.Any(char.IsControl)
            || user.ExpiresAt is < 0 or > 253402300799)
            throw new IOException("账号授权资料不完整，请保存任务后重新确认登录。");
    }

    internal static void ValidateWallet(WatermarkWallet value)
    {
        // The balance figures must agree with each other. Balance 500 with 200 reserved requires
        // AvailableFen 300, and reserved may never exceed balance.
        if (value is null || value.BalanceFen < 0 || value.ReservedFen < 0 || value.ReservedFen > value.BalanceFen
            || value.AvailableFen != value.BalanceFen - value.ReservedFen)
            throw new IOException("去水印余额记录未通过核对，请稍后刷新，不依据这份记录提交处理。");
    }

    /// <summary>
    /// Each call returns a new instance whose async members always fail.
    /// </summary>
    internal static IV4AccountService DiagnosticUnavailable() => new NoNetworkService();

}

/// <summary>Fixed-period purchase plan displayed and sent to the website unchanged.</summary>
internal sealed record V4AccountPlan(string Id, string Title, int Months, long AmountFen, int DiscountPercent)
{
    /// <summary>
    /// Whole fen are formatted as yuan with two decimals and invariant culture, so 2990 becomes
    /// "¥29.90" on every locale.
    /// </summary>
    internal string Price => "¥" + (AmountFen / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}
/// <summary>Payment readiness and current plans returned by the website API.</summary>
internal sealed record V4AccountCatalog(string Purpose, bool Ready, IReadOnlyList<V4AccountPlan> Plans);
