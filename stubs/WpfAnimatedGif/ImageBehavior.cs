// Stands in for the WpfAnimatedGif package (not served here): the two attached properties the
// app sets on an Image. A GIF source is decoded into its frames, which are played on the Image.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    /// <summary>
    /// Attached properties that show an image source, animated when it is a GIF with several frames.
    /// </summary>
    public static class ImageBehavior
    {
        #region Attached Properties
        /// <summary>
        /// The source to show; a GIF's frames are animated.
        /// </summary>
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, OnChanged));

        /// <summary>
        /// How often the frames are played.
        /// </summary>
        public static readonly DependencyProperty RepeatBehaviorProperty = DependencyProperty.RegisterAttached(
            "RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior), new PropertyMetadata(RepeatBehavior.Forever, OnChanged));

        public static ImageSource GetAnimatedSource(Image image)
        {
            return (ImageSource)image.GetValue(AnimatedSourceProperty);
        }

        public static void SetAnimatedSource(Image image, ImageSource value)
        {
            image.SetValue(AnimatedSourceProperty, value);
        }

        public static RepeatBehavior GetRepeatBehavior(Image image)
        {
            return (RepeatBehavior)image.GetValue(RepeatBehaviorProperty);
        }

        public static void SetRepeatBehavior(Image image, RepeatBehavior value)
        {
            image.SetValue(RepeatBehaviorProperty, value);
        }
        #endregion

        #region Animation
        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Image image)
            {
                Refresh(image);
            }
        }

        /// <summary>
        /// Shows the current source on the image, playing its frames when there are several.
        /// </summary>
        private static void Refresh(Image image)
        {
            ImageSource source = GetAnimatedSource(image);
            image.BeginAnimation(Image.SourceProperty, null);
            image.Source = source;

            List<BitmapFrame> frames = DecodeGifFrames(source);
            if (frames == null || frames.Count < 2)
            {
                return;
            }

            ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
            TimeSpan time = TimeSpan.Zero;
            foreach (BitmapFrame frame in frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += GetFrameDelay(frame);
            }
            animation.Duration = time;
            animation.RepeatBehavior = GetRepeatBehavior(image);
            image.Source = frames[0];
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        /// <summary>
        /// The frames of a GIF loaded from a URI, or null when the source is not one.
        /// </summary>
        private static List<BitmapFrame> DecodeGifFrames(ImageSource source)
        {
            try
            {
                BitmapImage bitmap = source as BitmapImage;
                if (bitmap == null || bitmap.UriSource == null)
                {
                    return null;
                }
                Uri uri = bitmap.UriSource.IsAbsoluteUri ? bitmap.UriSource : new Uri(bitmap.BaseUri, bitmap.UriSource);
                GifBitmapDecoder decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad) as GifBitmapDecoder;
                if (decoder == null)
                {
                    return null;
                }
                List<BitmapFrame> frames = new List<BitmapFrame>();
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    if (frame.CanFreeze)
                    {
                        frame.Freeze();
                    }
                    frames.Add(frame);
                }
                return frames;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The frame's delay from its graphic control extension (hundredths of a second), 100 ms when absent.
        /// </summary>
        private static TimeSpan GetFrameDelay(BitmapFrame frame)
        {
            try
            {
                if (frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("/grctlext/Delay") is ushort delay && delay > 0)
                {
                    return TimeSpan.FromMilliseconds(delay * 10);
                }
            }
            catch (Exception)
            {
            }
            return TimeSpan.FromMilliseconds(100);
        }
        #endregion
    }
}
