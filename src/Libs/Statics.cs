using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Quavilia.Libs
{
    internal static class Statics
    {
        public static Launcher mainWindow = null;
        public static bool hasLoggedOut = false;

        /// <summary>
        /// The most recently tracked game process. Games are tracked by the Process
        /// object the launcher was given, each tagged with the account it belongs to,
        /// so several games can be live at once.
        /// </summary>
        public static Process CurrentGameProcess
        {
            // Insertion order, so the most recently tracked entry wins, even if it has already
            // exited.
            get { lock (_games) return _games.Count == 0 ? null : _games[_games.Count - 1].Proc; }
        }

        public static void TrackGame(Process game, Guid account)
        {
            // No duplicate check. Tracking the same Process twice adds two entries, and ForgetGame
            // removes both.
            lock (_games) _games.Add((game, account));
        }

        public static void ForgetGame(Process game)
        {
            // Matched by object reference, not by pid.
            lock (_games) _games.RemoveAll(g => ReferenceEquals(g.Proc, game));
        }

        /// <summary>Every still-tracked game belonging to one account.</summary>
        public static List<Process> GamesOnAccount(Guid account)
        {
            // Includes exited processes until they are forgotten.
            lock (_games) return _games.Where(g => g.Account == account).Select(g => g.Proc).ToList();
        }

        /// <summary>True while any tracked game is alive.</summary>
        public static bool AnyGameRunning
        {
            get { lock (_games) return _games.Any(g => IsRunning(g.Proc)); }
        }

        public static bool IsRunning(Process game)
        {
            // Any exception reading HasExited counts as not running.
            try { return !game.HasExited; } catch { return false; }
        }

        public static void KillCurrentGame(string reason)
        {
            // Sent first. A failure here doesn't stop the kills below.
            try { AntiCheatReports.SignalKillGame(reason); } catch { }
            KillTrackedGames(reason);
        }

        internal static void KillTrackedGames(string reason)
        {
            List<Process> targets;
            // Snapshot and clear under the lock, then kill outside it. The list ends up empty even
            // if some Kill calls fail.
            lock (_games) { targets = _games.Select(g => g.Proc).ToList(); _games.Clear(); }
            foreach (var game in targets)
            {
                try
                {
                    if (!game.HasExited)
                    {
                        Logger.Info($"Killing game process (pid {game.Id}) — {reason}.");
                        game.Kill();
                    }
                }
                catch (Exception ex) { Logger.Debug($"KillCurrentGame Kill() failed (DLL fallback still active): {ex.Message}"); }
            }
        }

        public static bool CanPressRepairButton = true;

        private static readonly List<(Process Proc, Guid Account)> _games = new List<(Process, Guid)>();
    }
}
