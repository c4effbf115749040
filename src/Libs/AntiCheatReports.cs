/*
 * Creates two named shared-memory rings that a writer in another process fills with detection
 * reports, and drains those rings for the backend. Initialize sets up the v1 ring and then tries
 * the v2 ring, whose slots also carry a sequence number and a 16-byte MAC and whose header holds a
 * 16-byte session id. StartForwarding runs LoopAsync, which every 5 seconds drains v2 and then v1
 * and posts the reports through ApiHandler, keeping failed reports for the next post. The views,
 * read counters and cancellation source are static and shared by every member.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// Reader side of the memory-mapped rings written by the anti-cheat DLL inside the game.
    /// Reports are drained from the signed v2 ring and the legacy v1 ring and shipped to the backend.
    /// </summary>
    internal static class AntiCheatReports
    {
        private const string MapName = "Local\\TalviRo.AntiCheat.v1";
        private const uint Magic = 0x52434141; // 'A','A','C','R' (little-endian)
        private const uint Version = 1;
        private const int SlotCount = 64, SlotSize = 64;
        /// <summary>
        /// The v1 header holds magic at 0, version at 4, the writer's counter at 8, a 48-byte
        /// NUL-padded context at 16 and the kill flag at 64. After it come 64 slots of 64 bytes,
        /// each with kind, seq, a millisecond timestamp and a 48-byte value: 80 + 4096 = 4176
        /// bytes.
        /// </summary>
        private const int OffKillFlag = 64, HeaderSize = 80, TotalSize = HeaderSize + SlotCount * SlotSize;
        /// <summary>
        /// OffRingId is used only on the v2 mapping, where the 16-byte session id sits at byte 80.
        /// </summary>
        private const int OffRingId = 80, OffPostedCount = 96, OffChain = 112;

        // Signed ring; the legacy v1 ring is read as well
        private const string MapNameV2 = "Local\\TalviRo.AntiCheat.v2";
        private static MemoryMappedFile _map; private static MemoryMappedViewAccessor _view;
        private static MemoryMappedFile _map2; private static MemoryMappedViewAccessor _view2;
        private const uint VersionV2 = 2;
        /// <summary>
        /// v2 keeps the v1 offsets for the counter, context and kill flag. It has a 144-byte header
        /// and 80-byte slots whose last 16 bytes, starting at OffSlotMac, hold the MAC: 144 + 64 *
        /// 80 = 5264 bytes.
        /// </summary>
        private const int HeaderSizeV2 = 144, SlotSizeV2 = 80, OffSlotMac = 64, TotalSizeV2 = HeaderSizeV2 + SlotCount * SlotSizeV2;
        /// <summary>
        /// These are logical positions that count up with the writer's counter; they are reduced
        /// modulo SlotCount only when a slot is read.
        /// </summary>
        private static uint _readIndex; private static uint _readIndex2;
        private static string _ringIdBase64;          // per-session ring id

        public enum Kind : uint
        {
            UnknownModule = 1, MappedNoModule = 2, InlineHook = 3, RwxBlob = 4,
            PresentHook = 5, OverlayWindow = 6, LuaHook = 7, DebuggerAttached = 8,
            PazTamper = 9, ManifestTamper = 10, SelfPatch = 11, KeyProbe = 12, MemoryAccess = 13,
            VirtualMachine = 14,
            SpeedHack = 16, HwBreakpoint = 17, CheatDriver = 18, DriverGate = 19,
            /// <summary>
            /// Slots of this kind still advance the read counter, but DrainRing never adds them to
            /// a batch.
            /// </summary>
            Heartbeat = 100,
        }

        public static string RingIdBase64 => _ringIdBase64;

        /// <summary>Create the mapping the game opens.
        /// Called before the game launches; safe to call repeatedly.</summary>
        public static bool Initialize()
        {
            if (_view != null) return true;
            lock (_gate)
            {
                if (_view != null) return true;
                try
                {
                    _map = MemoryMappedFile.CreateOrOpen(MapName, TotalSize);
                    _view = _map.CreateViewAccessor(0, TotalSize);
                    // Magic and version are written whether CreateOrOpen made a new mapping or
                    // opened an existing one.
                    _view.Write(0, Magic);
                    _view.Write(4, Version);
                    // Reading restarts from position 0. If the writer's counter is already higher,
                    // the first drain takes at most the newest 64 slots.
                    _readIndex = 0;

                    // v2: signed reports plus a random id for this session.
                    InitializeV2();
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not create the anti-cheat mapping", ex);
                    _view = null; _map = null;
                    return false;
                }
            }
        }

        private static void InitializeV2()
        {
            try
            {
                _map2 = MemoryMappedFile.CreateOrOpen(MapNameV2, TotalSizeV2);
                _view2 = _map2.CreateViewAccessor(0, TotalSizeV2);
                _view2.Write(0, Magic);
                _view2.Write(4, VersionV2);

                // Random id for this session, unless one is already present
                var id = new byte[16];
                _view2.ReadArray(OffRingId, id, 0, 16);
                // A non-zero id already in the mapping is kept; only an all-zero field is filled
                // with 16 random bytes.
                if (Array.TrueForAll(id, b => b == 0))
                {
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(id);
                    _view2.WriteArray(OffRingId, id, 0, 16);
                }
                _ringIdBase64 = Convert.ToBase64String(id);
                _readIndex2 = 0;
                _view2.Flush();
            }
            catch (Exception ex)
            {
                Logger.Debug("Could not create the signed anti-cheat mapping: " + ex.Message);
                // With _view2 null, DrainRing skips the v2 ring and the kill-flag methods write to
                // v1 only.
                _view2 = null; _map2 = null; _ringIdBase64 = null;
            }
        }

        private static readonly object _gate = new object();
        private static CancellationTokenSource _cts;

        /// <summary>Start forwarding DLL detections to the backend (every ~5s).
        /// Idempotent. Stops when Stop() is called.</summary>
        public static void StartForwarding()
        {
            if (_cts != null) return;
            lock (_gate)
            {
                if (_cts != null) return;
                // If the v1 mapping cannot be made, nothing starts and _cts stays null, so a later
                // call can try again.
                if (_view == null && !Initialize()) return;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                _ = Task.Run(() => LoopAsync(ct), ct);
            }
        }

        public static void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            // Clearing _cts lets StartForwarding start a new loop with a new token. The old loop
            // exits at its next check or during its delay.
            _cts = null;
        }

        /// <summary>Ask the DLL to take the game process down.</summary>
        public static void SignalKillGame(string reason)
        {
            try
            {
                if (_view == null && !Initialize()) return;
                lock (_gate)
                {
                    // Byte 64 of each header is the kill flag. This method writes 1 and
                    // ClearKillFlag writes 0, to v1 first and then to v2 when that view exists.
                    _view.Write(OffKillFlag, (byte)1);
                    _view.Flush();
                    if (_view2 != null) { _view2.Write(OffKillFlag, (byte)1); _view2.Flush(); }
                }
                Logger.Info("AntiCheat kill flag raised (" + reason + ").");
            }
            catch (Exception ex) { Logger.Debug("SignalKillGame failed: " + ex.Message); }
        }

        public static void ClearKillFlag()
        {
            try
            {
                if (_view == null && !Initialize()) return;
                lock (_gate)
                {
                    _view.Write(OffKillFlag, (byte)0);
                    _view.Flush();
                    if (_view2 != null) { _view2.Write(OffKillFlag, (byte)0); _view2.Flush(); }
                }
            }
            catch (Exception ex) { Logger.Debug("ClearKillFlag failed: " + ex.Message); }
        }

        private static async Task LoopAsync(CancellationToken ct)
        {
            // Reports that fail to post are kept and resent next cycle.
            var unsent = new List<Report>();
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var batch = DrainInternal();
                    // Older undelivered reports go before the new drain, so the batch stays in
                    // oldest-first order.
                    if (unsent.Count > 0)
                    {
                        if (batch != null) unsent.AddRange(batch);
                        batch = unsent;
                        unsent = new List<Report>();
                    }
                    bool haveWork = batch != null && batch.Count > 0;
                    bool gameAlive = Statics.CurrentGameProcess != null && !SafeHasExited(Statics.CurrentGameProcess);
                    bool sessionActive = gameAlive && Session.Current != null && Session.Current.IsLoggedIn;
                    // A post is made even with no reports while the game runs and the user is
                    // logged in. In that case batch may be null, and an empty list is sent.
                    if (haveWork || sessionActive)
                    {
                        bool posted = await ApiHandler.ReportAntiCheatAsync(batch ?? new List<Report>(), sessionActive).ConfigureAwait(false);
                        // When a post with no reports fails, nothing is kept. When a post with
                        // reports fails, the reports are kept for the next cycle.
                        if (!posted && haveWork)
                        {
                            // Only the newest 256 reports are kept: with 300 pending, GetRange(44,
                            // 256) drops the 44 oldest.
                            unsent = batch.Count > 256 ? batch.GetRange(batch.Count - 256, 256) : batch;
                            Logger.Debug($"AntiCheat: {batch.Count} report(s) not delivered; retrying with the next post"
                                         + (batch.Count > 256 ? $" ({batch.Count - 256} oldest dropped)." : "."));
                        }
                    }
                }
                catch (Exception ex) { Logger.Debug("AntiCheat poll failed: " + ex.Message); }
                // Cancellation during the 5-second wait ends the loop at once. Other exceptions
                // above are only logged, and the loop waits and tries again.
                try { await Task.Delay(5000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }

        private static bool SafeHasExited(System.Diagnostics.Process p)
        {
            // Any exception from HasExited counts as exited, so a process that cannot be queried
            // gets no session post.
            try { return p.HasExited; } catch { return true; }
        }

        /// <summary>
        /// Holds one slot as read. v1 reports leave Seq at 0 and Mac and ValueRaw null, and
        /// ValueRaw keeps the untrimmed 48 bytes.
        /// </summary>
        public sealed class Report
        {
            public Kind Kind;
            public DateTime TimestampUtc;
            public string Value;
            public string Context;     // context string from the ring header
            public uint Seq;           // v2: DLL-side counter
            public byte[] Mac;         // v2: 16-byte slot MAC
            public byte[] ValueRaw;    // v2: 48-byte value field
        }

        // v2 (signed) ring drains first, then legacy v1
        private static List<Report> DrainInternal()
        {
            var fromV2 = DrainRing(_view2, ref _readIndex2, true);
            var fromV1 = DrainRing(_view, ref _readIndex, false);
            if (fromV2 == null) return fromV1;
            if (fromV1 != null) fromV2.AddRange(fromV1);
            return fromV2;
        }

        private static List<Report> DrainRing(MemoryMappedViewAccessor view, ref uint readIndex, bool v2)
        {
            if (view == null) return null;   // ring unavailable
            int headerSize = v2 ? HeaderSizeV2 : HeaderSize;
            int slotSize = v2 ? SlotSizeV2 : SlotSize;
            uint writeIndex;
            byte[] ctxBytes = new byte[48];
            string context;
            try
            {
                // The writer's counter at offset 8 and the shared context at offset 16 are read
                // once per drain and copied into every report.
                writeIndex = view.ReadUInt32(8);
                for (int i = 0; i < 48; i++) ctxBytes[i] = view.ReadByte(16 + i);
            }
            catch { return null; }
            if (writeIndex == 0 || writeIndex == readIndex) return null;
            context = TrimNul(ctxBytes);

            var batch = new List<Report>();
            // Unsigned subtraction handles wrap-around: read 4294967294 and write 3 give 5. If the
            // writer's counter has dropped below readIndex, the difference becomes very large and
            // the cap below limits it.
            uint pending = writeIndex - readIndex;
            if (pending > SlotCount) pending = SlotCount;   // overrun safety
            for (uint k = 0; k < pending; k++)
            {
                // This reads the newest pending slots in order. With write 75 and read 10, pending
                // is 65, capped to 64, so k = 0 reads slot 11 and k = 63 reads slot 74 % 64 = 10.
                uint idx = (writeIndex - pending + k) % SlotCount;
                // v1 slot 3 sits at 80 + 3 * 64 = 272, and v2 slot 3 sits at 144 + 3 * 80 = 384.
                int off = headerSize + (int)idx * slotSize;
                try
                {
                    uint kind = view.ReadUInt32(off);
                    uint seq = view.ReadUInt32(off + 4);
                    ulong tsMs = view.ReadUInt64(off + 8);
                    byte[] valBytes = new byte[48];
                    for (int i = 0; i < 48; i++) valBytes[i] = view.ReadByte(off + 16 + i);
                    string val = TrimNul(valBytes);
                    if (kind == (uint)Kind.Heartbeat) continue;      // heartbeats are not reported
                    byte[] mac = null;
                    if (v2)
                    {
                        mac = new byte[16];
                        for (int i = 0; i < 16; i++) mac[i] = view.ReadByte(off + OffSlotMac + i);
                    }
                    batch.Add(new Report
                    {
                        Kind = (Kind)kind,
                        TimestampUtc = FromUnixMs(tsMs),
                        Value = val,
                        Context = context,
                        Seq = v2 ? seq : 0,
                        Mac = mac,
                        ValueRaw = v2 ? valBytes : null,
                    });
                }
                catch { }
            }
            // The counter moves to the writer's counter even when slots were skipped or failed to
            // read, so those slots are not retried.
            readIndex = writeIndex;
            return batch;
        }

        /// <summary>Drain + forward immediately (e.g. right before the client closes).</summary>
        public static async Task DrainNowAsync()
        {
            try
            {
                // This uses the same read counters as the loop, so reports drained here are not
                // drained there again. The post passes sessionActive false, and any failure is
                // dropped.
                var batch = DrainInternal();
                if (batch != null && batch.Count > 0)
                    await ApiHandler.ReportAntiCheatAsync(batch, false).ConfigureAwait(false);
            }
            catch { }
        }

        private static string TrimNul(byte[] b)
        {
            int len = 0;
            while (len < b.Length && b[len] != 0) len++;
            // All-NUL input gives an empty string; input with no NUL decodes all 48 bytes.
            return System.Text.Encoding.UTF8.GetString(b, 0, len);
        }

        private static DateTime FromUnixMs(ulong ms)
        {
            // Values outside the range DateTimeOffset accepts fall back to the current UTC time.
            // This includes values above long.MaxValue, which turn negative in the cast.
            try { return DateTimeOffset.FromUnixTimeMilliseconds((long)ms).UtcDateTime; }
            catch { return DateTime.UtcNow; }
        }
    }
}
