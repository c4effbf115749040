/*
 * Shows the patch close and what it controls: the close state is fetched from the server, stored
 * in _patch, and drawn onto the panel. RefreshPatchAsync loads the state, and a failed load still
 * renders with a null state. RenderPatch sets which form and buttons show, the colour of the
 * status line and the countdown timer, then builds the status text with PatchText. When a
 * countdown ends while the server command tab is open, it also reloads that tab's list.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Quavilia.Windows;

// The patch close: its state, its buttons and its text.
public partial class AdminWindow
{
    // Reads the close state; the form only shows while no close is active.
    private async Task RefreshPatchAsync()
    {
        // Stays null when the call throws, so the panel below renders its "Couldn't load" text and
        // hides the form and every patch button.
        PatchState state = null;
        try { state = await ApiHandler.AdminPatchStateAsync(); }
        catch (Exception ex) { Logger.Warn("Patch close state refresh failed", ex); }
        RenderPatch(state);
    }

    private void RenderPatch(PatchState state)
    {
        // Read before _patch is overwritten, so the step at the end can tell that this render
        // moves the phase from "counting" to "closed".
        string previousPhase = _patch?.Phase;
        _patch = state;

        bool counting = state?.Phase == "counting";
        bool closed = state?.Phase == "closed";

        // Hidden both while a close is active and when nothing loaded (null state).
        GPatchForm.Visibility = state != null && !state.Active ? Visibility.Visible : Visibility.Collapsed;
        BtnPatchKickNow.Visibility = BtnPatchCancel.Visibility = counting ? Visibility.Visible : Visibility.Collapsed;
        BtnPatchOpen.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;

        TBPatchState.Text = PatchText(state);
        // Red when nothing loaded, or when a close is active but the manager isn't polling;
        // otherwise amber while counting and the main text colour in any other phase.
        TBPatchState.Foreground = Res(state != null && (state.ManagerPolling || !state.Active) ? (counting ? "AmberBright" : "TextMain") : "RedBrush");

        if (counting) StartPatchTimer(); else StopPatchTimer();

        // When a countdown ends, the server command list is read again.
        if (previousPhase == "counting" && closed && _currentTab == "servercommands")
            _ = RefreshServerCommandsAsync();
    }

    // "1 player", "2 players".
    private static string Count(int n, string one) => n + " " + one + (n == 1 ? "" : "s");

    /// <summary>
    /// Builds the status line from the phase ("counting", "closed" or anything else), adding the
    /// player count, staff count and flags that apply, plus a warning when the server manager isn't
    /// polling.
    /// </summary>
    private static string PatchText(PatchState s)
    {
        if (s == null) return "Couldn't load. Is the auth server updated (2026-10-28 or later)?";

        // Null when the player count is unknown, and every phase then leaves the count out; for
        // example, 3 in game with 1 staff gives "3 players in game (1 staff)".
        string people = s.InGame is int n
            ? Count(n, "player") + " in game" + (s.StaffInGame > 0 ? $" ({s.StaffInGame} staff)" : "")
            : null;
        string notConnected = s.ManagerPolling
            ? ""
            : " The server manager isn't reading its queue, so nothing reaches the game right now.";

        switch (s.Phase)
        {
            case "counting":
                // With no end time, or an end time already past, the countdown shows 0:00; 90
                // seconds left reads "1:30".
                TimeSpan remaining = s.EndUtc is DateTime end ? end.ToUniversalTime() - DateTime.UtcNow : TimeSpan.Zero;
                if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
                return $"Kicking everyone in {(int)remaining.TotalMinutes}:{remaining.Seconds:00}."
                    + (people != null ? $" {people}." : "")
                    + (s.KickStaff ? " Staff are kicked too." : " Staff stay.")
                    + (s.StopServers ? " The game servers stop a minute after." : "")
                    + (s.MaintenanceOn ? " Launcher maintenance is on." : "")
                    + notConnected;

            case "closed":
                return "Closed"
                    + (s.KickedUtc is DateTime kicked ? $" at {kicked.ToLocalTime():HH:mm}" : "")
                    + $": {Count(s.Kicked, "player")} kicked."
                    + (people != null ? $" {people} now." : "")
                    + (s.StopServers ? " The game servers were sent /stopServer." : "")
                    + (s.MaintenanceOn ? " Launcher maintenance is on: open the game when the patch is done." : "")
                    + notConnected;

            default:
                return "Warn everyone in game, keep players out of the launcher's PLAY, then kick everyone at the time you pick."
                    + (people != null ? $" {people} now." : "")
                    + notConnected;
        }
    }
}
