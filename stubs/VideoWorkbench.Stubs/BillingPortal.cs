// Stands in for the website's billing catalogue (V4AccountServices.PlansEndpoint): it lists the plans of the purpose
// asked for and says payment is not open, so no purchase can start here.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

public static class BillingPortal
{
    /// <summary>
    /// GET api/billing/plans?purpose=license|watermark answers {ready: false, plans}: for a licence the monthly plan
    /// and the yearly one, twelve months less its discount; for the watermark wallet the top-up amounts, with no term.
    /// Any other purpose is a 400.
    /// </summary>
    public static Task<StandIn> StartAsync() => StandIn.StartAsync(app => app.MapGet("/api/billing/plans", (string? purpose) => purpose switch
    {
        "license" => Results.Json(new { ready = false, plans = new[] { Plan("monthly", "月付授权", 1, 3000, 0), Plan("yearly", "年付授权", 12, 3000 * 12 * (100 - 20) / 100, 20) } }),
        "watermark" => Results.Json(new { ready = false, plans = new[] { 1000, 5000, 10000 }.Select(fen => Plan($"wallet-{fen / 100}", $"去水印充值 {fen / 100} 元", 0, fen, 0, "wallet")).ToArray() }),
        _ => Results.Json(new { detail = "unknown purpose" }, statusCode: 400),
    }));

    private static Dictionary<string, object> Plan(string id, string title, int months, long amount, int discount, string? purpose = null)
    {
        var plan = new Dictionary<string, object>
        {
            ["id"] = id, ["title"] = title, ["months"] = months, ["amount"] = amount, ["currency"] = "CNY",
            ["price"] = (amount / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), ["discount_percent"] = discount,
        };
        if (purpose is not null) plan["purpose"] = purpose;
        return plan;
    }
}
