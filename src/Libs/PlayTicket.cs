/*
 * Keeps a small permit in named shared memory that records which process id may play, for another
 * process to read. EnsureOpen creates or opens the mapping once, using double-checked locking on
 * _gate. Initialize clears any ticket left from an earlier run. Issue writes the magic value, the
 * pid and the issue time in Unix milliseconds, and Revoke overwrites the whole ticket with zeros.
 * Every write happens under _gate and is flushed at once.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Quavilia.Libs
{
    internal static class PlayTicket
    {
        /// <summary>
        /// The Local\ prefix places the mapping in the current session's namespace.
        /// </summary>
        private const string MapName = "Local\\TalviRo.PlayTicket.v1";
        private const uint Magic = 0x54444241;
        private static readonly object _gate = new object();
        private static MemoryMappedFile _map;
        private static MemoryMappedViewAccessor _view;

        private static bool EnsureOpen()
        {
            if (_view != null) return true;
            lock (_gate)
            {
                if (_view != null) return true;
                try
                {
                    // The mapping and the view are both sized to the packed Ticket struct, 24
                    // bytes.
                    _map = MemoryMappedFile.CreateOrOpen(MapName, Marshal.SizeOf(typeof(Ticket)));
                    _view = _map.CreateViewAccessor(0, Marshal.SizeOf(typeof(Ticket)));
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not create the play-ticket mapping", ex);
                    // On failure both fields stay null, so a later call tries again.
                    _view = null;
                    _map = null;
                    return false;
                }
            }
        }

        public static void Initialize()
        {
            if (!EnsureOpen()) return;
            Revoke();
        }

        // Returns false when the mapping could not be written.
        public static bool Issue(int pid)
        {
            // A zero or negative pid is rejected, since a zero pid means no permit is outstanding.
            if (pid <= 0) return false;
            if (!EnsureOpen()) return false;
            try
            {
                lock (_gate)
                {
                    // Consumed and Reserved are left at zero.
                    var t = new Ticket
                    {
                        MagicValue = Magic,
                        AuthorizedPid = (uint)pid,
                        IssuedAtUnixMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    _view.Write(0, ref t);
                    _view.Flush();
                }
                Logger.Info($"Play ticket issued for pid {pid}.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not issue the play ticket", ex);
                return false;
            }
        }

        // Zero AuthorizedPid is the whole "no permit outstanding" state.
        public static void Revoke()
        {
            // Does nothing if the mapping was never opened; unlike Issue, it does not try to open
            // it.
            if (_view == null) return;
            try
            {
                lock (_gate)
                {
                    var t = new Ticket();
                    _view.Write(0, ref t);
                    _view.Flush();
                }
            }
            catch (Exception ex) { Logger.Debug("Play ticket revoke failed: " + ex.Message); }
        }

        /// <summary>
        /// Pack = 1 gives a layout with no padding: a four-byte magic value and pid, an eight-byte
        /// time, then two four-byte fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Ticket
        {
            public uint MagicValue;
            public uint AuthorizedPid;
            public ulong IssuedAtUnixMs;
            public uint Consumed;
            public uint Reserved;
        }
    }
}
