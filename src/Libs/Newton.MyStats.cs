/*
 * Maps a player's statistics JSON onto MyStats properties: recent deaths, top victim and killer
 * aggregates, silver, listings, cash totals, trade counts and play time. Each property is bound to
 * its JSON key by JsonProperty, so C# names can differ from the wire names. The private Converter
 * holds the shared serializer settings, visible only inside Newton.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
namespace Quavilia.Libs
{
    internal static partial class Newton
    {
        public sealed partial class MyStats
        {
            [JsonProperty("recentDeaths")]     public List<MyStatsKill> RecentDeaths       { get; set; }
            [JsonProperty("topVictims")]       public List<MyStatsAgg>  TopVictims         { get; set; }
            [JsonProperty("topKillers")]       public List<MyStatsAgg>  TopKillers         { get; set; }
            /// <summary>
            /// Silver and the cash fields are long, so values above the Int32 range still
            /// deserialize.
            /// </summary>
            [JsonProperty("silver")]           public long  Silver                         { get; set; }
            [JsonProperty("activeListings")]   public int   ActiveListings                 { get; set; }
            [JsonProperty("activePreOrders")]  public int   ActivePreOrders                { get; set; }
            [JsonProperty("cashBalance")]      public long  CashBalance                    { get; set; }
            [JsonProperty("totalCashEver")]    public long  TotalCashEver                  { get; set; }
            [JsonProperty("totalCashDonated")] public long  TotalCashDonated               { get; set; }
            [JsonProperty("asyncTradesCompleted")] public int AsyncTradesCompleted         { get; set; }
            [JsonProperty("liveTradesCompleted")]  public int LiveTradesCompleted          { get; set; }
            /// <summary>
            /// The JSON key ends in "Min" and the value is a count of minutes.
            /// </summary>
            [JsonProperty("totalPlayTimeMin")] public long  TotalPlayTimeMinutes           { get; set; }
        }
        private static class Converter
        {
            /// <summary>
            /// Metadata keys such as "$type" are read as ordinary properties. Date-like strings are
            /// left as strings by the reader. The ISO converter then parses them into DateTime
            /// members, treating timestamps without an offset as UTC.
            /// </summary>
            public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
            {
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                DateParseHandling        = DateParseHandling.None,
                Converters = { new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal } },
            };
        }
    }
}
