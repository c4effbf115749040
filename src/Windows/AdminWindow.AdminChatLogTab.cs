/*
 * One tick of the chat log view: it reads the type, player and optional search filters, asks the
 * server for up to 200 rows after _chatCursor, and prepends them to _chatRows, which is capped at
 * 1000 entries. In tail mode the cursor advances to the highest LogNo seen. In search mode the
 * cursor stays put and timestamps include the date. Any exception is only logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;

namespace Quavilia.Windows;

public partial class AdminWindow
{
    // Tail tick: pull rows newer than the cursor and prepend.
    private async Task PullChatBatch()
    {
        try
        {
            // A missing selection or a Tag that isn't a number gives a null type.
            int? type = int.TryParse((CBChatType.SelectedItem as ComboBoxItem)?.Tag as string, out int t) ? t : (int?)null;
            string? player = TBChatPlayer.Text?.Trim();
            bool searching = IsChatSearchActive();

            DateTime? from = null, to = null;
            string? keyword = null;
            if (searching)
            {
                from = DPChatFrom?.SelectedDate?.ToUniversalTime();
                // Adding one day makes the To date inclusive. Picking the 5th sends local midnight
                // of the 6th, converted to UTC.
                to   = DPChatTo?.SelectedDate?.AddDays(1).ToUniversalTime();
                keyword = TBChatKeyword?.Text?.Trim();
            }

            var rows = await ApiHandler.AdminGetChatAsync(_chatCursor, 200, type, player, from, to, keyword);
            // A null result leaves the list and the status text untouched.
            if (rows is null) return;

            var batch = new List<object>(rows.Count);
            foreach (var r in rows)
            {
                if (!searching && r.LogNo > _chatCursor) _chatCursor = r.LogNo; // cursor only moves in tail mode
                _chatTypeNames.TryGetValue(r.ChatType, out var lbl);
                string time = searching ? r.When.ToLocalTime().ToString("MM-dd HH:mm:ss")
                                        : r.When.ToLocalTime().ToString("HH:mm:ss");
                batch.Add(new { When = time, TypeName = lbl ?? r.ChatType.ToString(), Nickname = r.Nickname ?? ("#" + r.UserNo), Message = r.Message ?? string.Empty, r.UserNo });
            }
            // Inserting from the end at index 0 keeps the batch's own order. For a batch [a, b,
            // c], c is inserted first, then b, then a, so the top reads a, b, c and older rows are
            // pushed down toward the 1000-row trim.
            for (int i = batch.Count - 1; i >= 0; i--) _chatRows.Insert(0, batch[i]);
            while (_chatRows.Count > 1000) _chatRows.RemoveAt(_chatRows.Count - 1);

            if (TBChatStatus != null)
                TBChatStatus.Text = searching
                    ? $"{_chatRows.Count} match(es) — search mode"
                    : $"{_chatRows.Count} row(s), cursor {_chatCursor}";
        }
        catch (Exception ex) { Logger.Debug($"Chat tail tick failed: {ex.Message}"); }
    }
}
