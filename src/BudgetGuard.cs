/*
 * Holds the user's budget limits and per-key unit prices, and defines the spending records, usage
 * quotes and accept/reject decisions built around them. A quote is priced against these settings
 * by rounding its cost up to four decimals.
 */
using System.IO;
using System.Text.Json;
namespace VideoWorkbench;
internal sealed class BudgetSettings
{
 public bool Enabled{get;set;}=true;
 /// <summary>单次处理预算总额；不是最低费用。</summary>
 public decimal TaskLimit{get;set;}=30m;
 public decimal DailyLimit{get;set;}=100m;public Dictionary<string,decimal> UnitPrices{get;set;}=[];
 public void Validate()
 {
  // Rejects a task limit that is not positive or is above 100000, a daily limit below the task
  // limit or above 1000000, more than 200 prices, keys longer than 240 characters, and prices that
  // are not positive or are above 100000.
  if(TaskLimit<=0||TaskLimit>100000||DailyLimit<TaskLimit||DailyLimit>1000000||UnitPrices.Count>200||UnitPrices.Any(p=>p.Key.Length>240||p.Value<=0||p.Value>100000))throw new ArgumentException("请填写有效预算，今日预算不能低于单次预算。");
 }
}
internal sealed class SpendingEntry
{
 public Guid Id{get;set;}=Guid.NewGuid();public string Name{get;set;}="";public string PriceKey{get;set;}="";public decimal Estimated{get;set;}public string State{get;set;}="提交待确认";public DateTimeOffset Time{get;set;}=DateTimeOffset.UtcNow;
 public Guid TaskId{get;set;}
}
internal sealed record SpendingQuote(string Name,string PriceKey,decimal Units,decimal? DefaultUnitPrice,string Basis)
{
 /// <summary>
 /// A configured price for PriceKey wins over DefaultUnitPrice, and the result is null when neither
 /// exists. Cost rounds up to four decimals, so 3 units at 0.00005 gives 0.00015, which becomes
 /// 0.0002.
 /// </summary>
 internal decimal? Estimate(BudgetSettings settings)=>settings.UnitPrices.TryGetValue(PriceKey,out var p)?Math.Ceiling(Units*p*10000m)/10000m:(DefaultUnitPrice is {} d?Math.Ceiling(Units*d*10000m)/10000m:null);
}
internal sealed record SpendingDecision(bool Accepted,decimal Estimate,bool Remember);
/// <summary>
/// Deriving from IOException means handlers for IOException also catch it.
/// </summary>
internal sealed class BudgetNotSubmittedException(string message):IOException(message){}
