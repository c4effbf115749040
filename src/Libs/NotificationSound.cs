using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// The chime for a launcher notification (a new message, a vote reward). It follows the
    /// Notifications settings: the master switch, the sound switch, the chosen sound ("default",
    /// "chime", "bell" or "none"), the volume and "mute while in game". No audio files ship with
    /// the launcher, so each sound is a short tone written out as a WAV in memory, its loudness
    /// scaled by the volume, since SoundPlayer has no volume of its own.
    /// </summary>
    internal static class NotificationSound
    {
        private const int Rate = 22050;

        public static void Play()
        {
            var cfg = SettingsManager.Current;
            if (!cfg.NotificationsEnabled || !cfg.NotificationSoundEnabled) return;
            if (string.Equals(cfg.NotificationSoundId, "none", StringComparison.OrdinalIgnoreCase)) return;
            if (cfg.MuteInGame && Statics.AnyGameRunning) return;
            var volume = Math.Max(0, Math.Min(100, cfg.NotificationVolume)) / 100.0;
            if (volume <= 0) return;

            var wave = Wave(cfg.NotificationSoundId, volume);
            // PlaySync on a pool thread: the caller is the UI thread, and an async SoundPlayer may
            // lose its in-memory buffer before the sound has finished.
            Task.Run(() =>
            {
                try { using (var player = new SoundPlayer(wave)) player.PlaySync(); }
                catch (Exception ex) { Logger.Debug("Notification sound failed: " + ex.Message); }
                finally { wave.Dispose(); }
            });
        }

        /// <summary>The notes of each sound as (pitch in Hz, start and length in seconds); an unknown id plays the default.</summary>
        private static (double Hz, double At, double Len)[] Notes(string id)
        {
            switch (id?.ToLowerInvariant())
            {
                case "chime": return new[] { (880.0, 0.0, 0.4), (1318.5, 0.14, 0.6) };
                case "bell": return new[] { (659.3, 0.0, 1.2), (1318.5, 0.0, 0.8), (1977.8, 0.0, 0.5) };
                default: return new[] { (987.8, 0.0, 0.2) };
            }
        }

        /// <summary>The notes mixed into a 16-bit mono PCM WAV, each one decaying and faded in so it doesn't click.</summary>
        private static MemoryStream Wave(string id, double volume)
        {
            var notes = Notes(id);
            var mix = new double[(int)(notes.Max(n => n.At + n.Len) * Rate)];
            foreach (var (hz, at, len) in notes)
            {
                int start = (int)(at * Rate), count = (int)(len * Rate);
                for (int i = 0; i < count && start + i < mix.Length; i++)
                {
                    double t = (double)i / Rate;
                    mix[start + i] += Math.Sin(2 * Math.PI * hz * t) * Math.Exp(-5 * t / len) * Math.Min(1, t / 0.005);
                }
            }

            // The notes of one sound can add up to 3, so the peak is scaled back before the volume.
            var peak = Math.Max(1, mix.Max(Math.Abs));
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + mix.Length * 2);
            w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(mix.Length * 2);
            foreach (var v in mix) w.Write((short)(v / peak * volume * short.MaxValue * 0.8));
            w.Flush();
            ms.Position = 0;
            return ms;
        }
    }
}
