/*
 * Supplies suggestions for the item and monster pickers. Each search runs on the thread pool and
 * turns the local name lists' matches into ServerCommandHit rows: the number as the value, the
 * name as the label, and a detail line. Both searches return at most 20 hits.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Quavilia.Windows;

// The per-kind pickers: where each field kind's suggestions come from.
public partial class AdminWindow
{
    // A pick list's hits for items and monsters, searched off the UI thread.
    private static Task<List<ServerCommandHit>> ItemHits(string q) => Task.Run(() =>
        string.IsNullOrWhiteSpace(q) ? new List<ServerCommandHit>() :
            MarketItemNames.Search(q.Trim(), 20)
                .Select(x => new ServerCommandHit { Value = x.key.ToString(CultureInfo.InvariantCulture), Label = x.name, Detail = "item #" + x.key })
                .ToList());

    /// <summary>
    /// Unlike ItemHits, passes the query on as typed, with no blank check and no trimming.
    /// </summary>
    private static Task<List<ServerCommandHit>> MonsterHits(string q) => Task.Run(() =>
        BossNames.Search(q, 20).Select(x =>
        {
            string title = BossNames.LookupTitle(x.Key);
            // A blank title counts as no title, and so does "null" in any case, with or without
            // angle brackets ("<null>"); the detail line then shows only "#" and the number.
            bool empty = string.IsNullOrWhiteSpace(title) || title.Trim().Trim('<', '>').Equals("null", StringComparison.OrdinalIgnoreCase);
            return new ServerCommandHit { Value = x.Key.ToString(CultureInfo.InvariantCulture), Label = x.Name, Detail = (empty ? "" : title.Trim() + " · ") + "#" + x.Key };
        }).ToList());
}
