/*
 * Shows and clears a Discord activity card by writing length-prefixed JSON frames to Discord's
 * local named pipe. Initialize, Update and Clear each queue their work on the thread pool, where
 * UpdateCore and ClearCore take _gate, reach the pipe through EnsureConnected and send
 * SET_ACTIVITY with opcode 1. EnsureConnected probes the pipe slots in turn and, on the first that
 * accepts, sends the opcode 0 handshake and reads one reply. All of these share the single _pipe
 * field and the start time in _startedUtc. Shutdown alone runs on the caller's thread, and it
 * closes the pipe, so a later call has to reconnect.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// Drives a Discord Rich Presence card over Discord's local IPC pipe
    /// (\\.\pipe\discord-ipc-0..9) — no Discord SDK, no NuGet:
    /// a tiny framed-JSON handshake followed by SET_ACTIVITY
    /// straight on the pipe.
    ///
    /// Public calls run off the UI thread: Discord may be missing or the pipe
    /// may be busy. Expected pipe failures are swallowed; other failures are
    /// logged at debug level.
    ///
    /// Writes for updates, clears and shutdown serialize on one lock.
    /// </summary>
    public static class DiscordPresence
    {
        private const string AppId = "YOUR_DISCORD_APP_ID";

        /// <summary>
        /// The one live connection, or null when none; EnsureConnected replaces it and Cleanup
        /// disposes it and sets it back to null.
        /// </summary>
        private static NamedPipeClientStream _pipe;
        /// <summary>
        /// Sent as timestamps.start, so the card's elapsed timer counts from the last Initialize
        /// and not from each update.
        /// </summary>
        private static DateTime _startedUtc = DateTime.UtcNow;
        private static readonly object _gate = new object();

        /// <summary>Connect to Discord and set the initial card.</summary>
        public static void Initialize()
        {
            // Set before the task is queued, so the start time reflects the call itself even if
            // connecting takes several seconds.
            _startedUtc = DateTime.UtcNow;
            Task.Run(() =>
            {
                try
                {
                    // The pipe is opened even when presence is turned off; with it on, null
                    // arguments make UpdateCore show the launcher text.
                    EnsureConnected();
                    // Honor the user's opt-out of showing presence.
                    if (SettingsManager.Current.DiscordPresence)
                        UpdateCore(null, null, null);
                }
                catch (Exception ex)
                {
                    if (!IsExpectedDiscordIo(ex))
                        Logger.Debug("Discord init failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Sorts failures by message text: these four cover a broken, unconnected, busy or
        /// nonexistent pipe. A null exception or empty message counts as unexpected and is logged.
        /// </summary>
        private static bool IsExpectedDiscordIo(Exception ex)
        {
            string m = ex?.Message;
            if (string.IsNullOrEmpty(m)) return false;
            return m.IndexOf("Pipe is broken", StringComparison.OrdinalIgnoreCase) >= 0
                   || m.IndexOf("Pipe hasn't been connected", StringComparison.OrdinalIgnoreCase) >= 0
                   || m.IndexOf("All pipe instances are busy", StringComparison.OrdinalIgnoreCase) >= 0
                   || m.IndexOf("Could not find file", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Show the active character as "name · class · Lv level".</summary>
        public static void Update(string character = null, string @class = null, int? level = null)
        {
            Task.Run(() =>
            {
                try
                {
                    // The setting is read on every call, so switching it off makes the next update
                    // clear the card instead of setting it.
                    if (!SettingsManager.Current.DiscordPresence)
                    {
                        ClearCore();
                        return;
                    }
                    UpdateCore(character, @class, level);
                }
                catch (Exception ex)
                {
                    if (!IsExpectedDiscordIo(ex))
                        Logger.Debug("Discord update failed: " + ex.Message);
                }
            });
        }

        /// <summary>Drop the card.</summary>
        public static void Clear()
        {
            Task.Run(() =>
            {
                try
                {
                    ClearCore();
                }
                catch (Exception ex)
                {
                    if (!IsExpectedDiscordIo(ex))
                        Logger.Debug("Discord clear failed: " + ex.Message);
                }
            });
        }

        /// <summary>Clear the card and close the pipe — call on app exit.</summary>
        public static void Shutdown()
        {
            // Holding _gate keeps the final clear from interleaving with a queued update; Cleanup
            // runs even if the clear throws.
            lock (_gate)
            {
                try
                {
                    if (_pipe != null && _pipe.IsConnected)
                        ClearFrame();
                }
                catch { /* best effort — process is going away anyway */ }
                Cleanup();
            }
        }

        // ───────────────────────── core (call only off the UI thread) ─────────────────────────

        private static void UpdateCore(string character, string @class, int? level)
        {
            lock (_gate)
            {
                // When no slot answers, the update is dropped without error.
                if (!EnsureConnected())
                    return;

                // For character "Hero", class "Mage" and level 12, the state is "Hero · Mage · Lv
                // 12"; a null class or level formats as empty text, giving "Hero ·  · Lv ".
                string state = character != null
                    ? JsonStr($"{character} · {@class} · Lv {level}")
                    : JsonStr("In the launcher");
                long startMs = ToUnixMs(_startedUtc);
                // The process id names the process the activity belongs to.
                int pid = Process.GetCurrentProcess().Id;
                // A fresh GUID gives each command its own nonce.
                string nonce = Guid.NewGuid().ToString();
                string setActivity =
                    "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid + ",\"activity\":{" +
                    "\"details\":\"Playing TalviRo\"," +
                    "\"state\":" + state + "," +
                    "\"timestamps\":{\"start\":" + startMs + "}" +
                    "}},\"nonce\":\"" + nonce + "\"}";

                WriteFrame(1, setActivity);
                Logger.Info("Discord activity set: " + state);
                // The read gives up after 750 ms and returns null, so the update finishes even
                // without a reply.
                ReadFrame(); // consume the reply so the pipe buffer never fills
            }
        }

        /// <summary>
        /// Unlike UpdateCore, this never reconnects: with no open pipe there is no card to clear.
        /// </summary>
        private static void ClearCore()
        {
            lock (_gate)
            {
                if (_pipe == null || !_pipe.IsConnected)
                    return;
                ClearFrame();
            }
        }

        private static void ClearFrame()
        {
            int pid = Process.GetCurrentProcess().Id;
            string nonce = Guid.NewGuid().ToString();
            // A null activity removes the card.
            WriteFrame(1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid + ",\"activity\":null},\"nonce\":\"" + nonce + "\"}");
        }

        // Discord publishes its pipe on one of the slots 0..9.
        private static bool EnsureConnected()
        {
            if (_pipe != null && _pipe.IsConnected)
                return true;

            // Disposes any dead pipe before probing so a stale stream is never reused.
            Cleanup();
            // The first slot that accepts wins; each attempt waits up to 500 ms, so with no
            // Discord running all ten take about five seconds.
            for (int i = 0; i < 10; i++)
            {
                NamedPipeClientStream pipe = null;
                try
                {
                    pipe = new NamedPipeClientStream(".", "discord-ipc-" + i,
                        PipeDirection.InOut, PipeOptions.Asynchronous);
                    pipe.Connect(500);
                    // Assigned before the handshake because WriteFrame and ReadFrame work on the
                    // field, not on the local.
                    _pipe = pipe;
                    WriteFrame(0, "{\"v\":1,\"client_id\":\"" + AppId + "\"}");
                    string ready = ReadFrame();
                    // A missing READY reply still counts as connected.
                    if (ready != null)
                        Logger.Info("Discord IPC connected on discord-ipc-" + i + " (READY: " + Truncate(ready, 160) + ")");
                    else
                        Logger.Info("Discord IPC connected on discord-ipc-" + i + " (no READY frame within timeout)");
                    return true;
                }
                catch
                {
                    // Disposes this attempt's pipe and clears the field only if it still points at
                    // it, then moves on to the next slot.
                    try { pipe?.Dispose(); } catch { }
                    if (ReferenceEquals(_pipe, pipe))
                        _pipe = null;
                }
            }
            return false;
        }

        // IPC frame: 2x uint32 little-endian opcode + length, then JSON.
        // Bounded: a half-closed pipe must not block the caller indefinitely.
        private static string ReadFrame()
        {
            if (_pipe == null || !_pipe.IsConnected)
                return null;
            try
            {
                // One 750 ms token bounds the header and payload reads together, not each
                // separately.
                using (var cts = new CancellationTokenSource(750))
                {
                    byte[] header = new byte[8];
                    if (!ReadExactlyAsync(header, 0, 8, cts.Token).GetAwaiter().GetResult())
                        return null;

                    // Bytes 4 to 7 hold the payload length; the opcode in bytes 0 to 3 is not
                    // checked.
                    int len = BitConverter.ToInt32(header, 4);
                    // Zero, negative or over-64 KiB lengths count as no reply.
                    if (len <= 0 || len > 65536)
                        return null;

                    byte[] payload = new byte[len];
                    if (!ReadExactlyAsync(payload, 0, len, cts.Token).GetAwaiter().GetResult())
                        return null;

                    return Encoding.UTF8.GetString(payload);
                }
            }
            catch
            {
                // Cancellation, I/O errors and a closed pipe all surface as null, which callers
                // treat as "no reply".
                return null;
            }
        }

        /// <summary>
        /// Loops because a pipe read can return fewer bytes than asked: for 8 bytes, a read of 3
        /// and then one of 5 fills the header. A read of 0 means the other end closed.
        /// </summary>
        private static async Task<bool> ReadExactlyAsync(byte[] buf, int offset, int count, CancellationToken ct)
        {
            int got = 0;
            while (got < count)
            {
                int n = await _pipe.ReadAsync(buf, offset + got, count - got, ct).ConfigureAwait(false);
                if (n <= 0)
                    return false;
                got += n;
            }
            return true;
        }

        /// <summary>
        /// A 200-character READY reply becomes its first 160 characters plus an ellipsis; null or
        /// short input comes back unchanged.
        /// </summary>
        private static string Truncate(string s, int n)
        {
            if (!string.IsNullOrEmpty(s) && s.Length > n)
                return s.Substring(0, n) + "…";
            return s;
        }

        /// <summary>
        /// The header length is the UTF-8 byte count, not the character count; "·" takes two bytes,
        /// so the state text is longer on the wire than its character count.
        /// </summary>
        private static void WriteFrame(int opcode, string json)
        {
            if (_pipe == null)
                return;
            byte[] payload = Encoding.UTF8.GetBytes(json);
            byte[] header = new byte[8];
            BitConverter.GetBytes(opcode).CopyTo(header, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(header, 4);
            _pipe.Write(header, 0, header.Length);
            _pipe.Write(payload, 0, payload.Length);
            // Flushes after every frame so Discord sees the whole message before the caller waits
            // for a reply.
            _pipe.Flush();
        }

        private static void Cleanup()
        {
            try { _pipe?.Dispose(); } catch { }
            _pipe = null;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch; the input must already be UTC.
        /// </summary>
        private static long ToUnixMs(DateTime utc) =>
            (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        /// <summary>
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled: a"b becomes "a\"b". Null becomes an empty JSON string.
        /// </summary>
        private static string JsonStr(string s) =>
            "\"" + (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
