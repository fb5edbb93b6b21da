// Stand-in for Xamarin.FFImageLoading.Forms' CachedImage: an Image (shown by its file name) that holds its loading options.
using System;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        public static bool FixedOnMeasureBehavior { get; set; } = true;

        public TimeSpan? CacheDuration { get; set; }
        public bool DownsampleToViewSize { get; set; }
        public int RetryCount { get; set; } = 3;
        public int RetryDelay { get; set; } = 250;
        public bool BitmapOptimizations { get; set; } = true;
    }
}
