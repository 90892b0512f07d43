// Stand-in for the WpfAnimatedGif package, which the NuGet registry here does not serve. It holds
// only what BabyChat calls: the AnimatedSource attached property of an Image, which shows the
// image and cycles the frames of a GIF with their own delays, forever.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://wpfanimatedgif.codeplex.com", "WpfAnimatedGif")]

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, OnAnimatedSourceChanged));

        public static void SetAnimatedSource(Image image, ImageSource value) => image.SetValue(AnimatedSourceProperty, value);

        /// <summary>
        /// Null stops the animation and clears the image. A single image is shown as it is.
        /// </summary>
        private static void OnAnimatedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image image) return;
            image.BeginAnimation(Image.SourceProperty, null);
            image.Source = e.NewValue as ImageSource;

            var frames = (e.NewValue as BitmapFrame)?.Decoder?.Frames;
            if (frames == null || frames.Count < 2) return;

            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var time = TimeSpan.Zero;
            foreach (var frame in frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += FrameDelay(frame);
            }
            animation.Duration = time;
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        /// <summary>
        /// The delay is stored in hundredths of a second. A missing or zero delay is shown as 100 ms,
        /// as browsers do.
        /// </summary>
        private static TimeSpan FrameDelay(BitmapFrame frame)
        {
            ushort delay = 0;
            try { if ((frame.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay") is ushort value) delay = value; } catch { }
            return TimeSpan.FromMilliseconds((delay == 0 ? 10 : delay) * 10);
        }
    }
}
