using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Quavilia.Libs
{
    /// <summary>
    /// Plays a GIF from the web in a WPF Image, which on its own shows only the first frame. The
    /// file downloads in the background; each frame is drawn over the ones before it (GIF frames
    /// are often just the changed patch) and the frames run as a looping key-frame animation.
    /// Fails silently: a GIF that can't be had leaves the Image empty.
    /// </summary>
    public static class AnimatedGif
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>Call on the Image's UI thread; returns at once.</summary>
        public static void SetSourceUrl(Image img, string url) => _ = LoadAsync(img, url);

        private static async Task LoadAsync(Image img, string url)
        {
            try
            {
                var bytes = await Task.Run(() => Http.GetByteArrayAsync(url));
                // Back on the UI thread: the compositing below draws visuals, which need it.
                var decoder = new GifBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var frames = decoder.Frames;
                if (frames.Count == 0) return;
                if (frames.Count == 1) { img.Source = frames[0]; return; }

                int w = Query(decoder.Metadata, "/logscrdesc/Width", frames[0].PixelWidth);
                int h = Query(decoder.Metadata, "/logscrdesc/Height", frames[0].PixelHeight);
                var anim = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                var at = TimeSpan.Zero;
                BitmapSource canvas = null, first = null;
                foreach (var frame in frames)
                {
                    var md = frame.Metadata as BitmapMetadata;
                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        if (canvas != null) dc.DrawImage(canvas, new Rect(0, 0, w, h));
                        dc.DrawImage(frame, new Rect(Query(md, "/imgdesc/Left", 0), Query(md, "/imgdesc/Top", 0),
                                                     frame.PixelWidth, frame.PixelHeight));
                    }
                    var shown = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                    shown.Render(visual);
                    shown.Freeze();
                    first ??= shown;
                    anim.KeyFrames.Add(new DiscreteObjectKeyFrame(shown, KeyTime.FromTimeSpan(at)));
                    // Delays are in 1/100 s; browsers treat 0 or 1 as 10.
                    int delay = Query(md, "/grctlext/Delay", 10);
                    at += TimeSpan.FromMilliseconds((delay < 2 ? 10 : delay) * 10);
                    // Disposal 2 clears to the background, 3 restores what was there before.
                    int disposal = Query(md, "/grctlext/Disposal", 0);
                    if (disposal == 2) canvas = null;
                    else if (disposal != 3) canvas = shown;
                }
                anim.Duration = at;
                img.Source = first;
                img.BeginAnimation(Image.SourceProperty, anim);
            }
            catch (Exception ex) { Logger.Debug("GIF load failed for " + url + ": " + ex.Message); }
        }

        private static int Query(BitmapMetadata md, string query, int fallback)
        {
            try
            {
                var v = md?.GetQuery(query);
                return v == null ? fallback : Convert.ToInt32(v);
            }
            catch { return fallback; }
        }
    }
}
