/*
 * Shows a channel's initials on a tint derived from its name, and swaps in the channel's logo once
 * the logo image has loaded. Each change of Channel runs Update, which first resets the tile to
 * the fallback. Update then either reuses a decoded logo from a static cache keyed by URL, or
 * starts a BitmapImage load. OnBitmapReady picks the card colour, freezes the bitmap, and adds it
 * to the cache. It shows the logo only when the tile is still bound to the channel that asked for
 * it. Every Logo shares the cache and CacheOrder, which together bound the cache in insertion
 * order.
 */
using FreeTv.Core.Data;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FreeTv.App.Controls;

/// <summary>A channel's logo, or its tint with the name's initials as the fallback.
/// A tile can be recycled mid-download, so a finished download is shown only if the
/// tile is still bound to that channel.</summary>
internal sealed class Logo : Border
{
    public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register(
        nameof(Channel), typeof(CatalogChannel), typeof(Logo),
        new PropertyMetadata(null, static (d, _) => ((Logo)d).Update()));

    /// <summary>
    /// Once this many URLs are cached, the URL added earliest is evicted, however recently it was
    /// shown.
    /// </summary>
    private const int CacheSize = 1500;
    private static readonly Brush LightCard = Palette.Freeze(new SolidColorBrush(Color.FromRgb(238, 245, 243)));
    private static readonly Brush DarkCard = Palette.Freeze(new SolidColorBrush(Color.FromRgb(26, 46, 43)));
    private static readonly Dictionary<Uri, Entry> Cache = new();
    /// <summary>
    /// Holds each cached URL exactly once, because a URL is enqueued only when Cache.TryAdd
    /// succeeds.
    /// </summary>
    private static readonly Queue<Uri> CacheOrder = new();
    private readonly TextBlock _initials;
    private readonly Viewbox _initialsBox;
    private readonly Image _image;

    public Logo()
    {
        _initials = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _image = new Image { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        CornerRadius = new CornerRadius(8);
        Background = DarkCard;
        // The Viewbox scales the initials to the tile.
        _initialsBox = new Viewbox { Child = _initials, Margin = new Thickness(14) };

        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        var grid = new Grid();
        grid.Children.Add(_initialsBox);
        grid.Children.Add(_image);
        Child = grid;
        // The logo sits on a padded panel rather than bleeding to the tile's edges.
        SizeChanged += (_, _) => _image.Margin = new Thickness(
            ActualWidth * 0.12, ActualHeight * 0.14, ActualWidth * 0.12, ActualHeight * 0.14);
    }

    public CatalogChannel? Channel
    {
        get => (CatalogChannel?)GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    private void Update()
    {
        // Resetting first means a rebound tile never briefly shows the previous channel's logo.
        _image.Source = null;
        _image.Visibility = Visibility.Collapsed;
        _initialsBox.Visibility = Visibility.Visible;

        CatalogChannel? channel = Channel;
        if (channel is null)
        {
            Background = DarkCard;
            _initials.Text = string.Empty;
            return;
        }

        Background = Palette.Tint(channel.Name);
        _initials.Text = Initials(channel.Name);

        Uri? url = channel.Logo;
        // The fallback stays on screen until a logo is proven drawable.
        if (url is null)
        {
            return;
        }
        if (Cache.TryGetValue(url, out Entry? cached))
        {
            Show(cached);
            return;
        }

        BitmapImage bitmap;
        try
        {
            bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = url;
            // Decodes to 240 pixels wide, keeping the aspect ratio, so large source images cost
            // less memory.
            bitmap.DecodePixelWidth = 240;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // OnLoad reads the whole image during the load, which lets the bitmap be frozen
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            // An image WPF cannot load leaves the initials showing, and nothing is cached, so a
            // later bind tries the URL again.
            return;
        }

        // A remote image finishes downloading later, while an image that is already available is
        // handled immediately. The lambda captures this channel for the identity check.
        if (bitmap.IsDownloading)
        {
            bitmap.DownloadCompleted += (_, _) => OnBitmapReady(channel, url, bitmap);
        }
        else
        {
            OnBitmapReady(channel, url, bitmap);
        }
    }

    private void OnBitmapReady(CatalogChannel channel, Uri url, BitmapImage bitmap)
    {
        Entry entry;
        try
        {
            // The pixels are scanned before Freeze, and freezing lets one bitmap be shared by
            // every tile with this URL.
            entry = new Entry(bitmap, NeedsLightCard(bitmap));
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            return;
        }
        // If two tiles fetch the same URL at once, the second TryAdd fails and its entry is shown
        // but not cached.
        if (Cache.TryAdd(url, entry))
        {
            CacheOrder.Enqueue(url);
            if (CacheOrder.Count > CacheSize)
            {
                // With 1500 URLs cached, adding the 1501st removes the first one added.
                Cache.Remove(CacheOrder.Dequeue());
            }
        }
        // The check compares references, so a different channel object bound in the meantime does
        // not receive this logo.
        if (ReferenceEquals(Channel, channel))
        {
            Show(entry);
        }
    }

    private void Show(Entry entry)
    {
        _image.Source = entry.Image;
        _image.Visibility = Visibility.Visible;
        _initialsBox.Visibility = Visibility.Collapsed;
        Background = entry.NeedsLight ? LightCard : DarkCard;
    }

    /// <summary>
    /// Splits the name on separators and drops words that start with punctuation. "BBC One" gives
    /// "BO", "arte" gives "AR", and "--" gives "?".
    /// </summary>
    private static string Initials(string name) =>
        name.Split(new[] { ' ', '-', '_', '.', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0]))
            .ToArray() switch
        {
            [] => "?",
            [var word] => word[..Math.Min(2, word.Length)].ToUpperInvariant(),
            [var first, var second, ..] => (first[..1] + second[..1]).ToUpperInvariant(),
        };

    /// <summary>Whether the logo is dark and partly transparent, so it would vanish on the
    /// dark card — judged by luminance, not by hue. A mostly opaque logo brings its own
    /// background and keeps the dark card.</summary>
    private static bool NeedsLightCard(BitmapSource source)
    {
        // Bgra32 fixes the byte order as blue, green, red, alpha.
        var pixels = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = pixels.PixelWidth, height = pixels.PixelHeight;
        // An image with no pixels keeps the dark card.
        if (width * height == 0)
        {
            return false;
        }
        var buffer = new byte[width * height * 4];
        pixels.CopyPixels(buffer, width * 4, 0);
        long opaque = 0, sampled = 0;
        double luminance = 0;
        // Stepping 16 bytes samples every fourth pixel.
        for (int i = 0; i < buffer.Length; i += 16)
        {
            sampled++;
            if (buffer[i + 3] >= 160)
            {
                opaque++;
                // Uses Rec. 709 luma weights, applied in BGR order.
                luminance += 0.0722 * buffer[i] + 0.7152 * buffer[i + 1] + 0.2126 * buffer[i + 2];
            }
        }
        // For example, with 100 samples of which 50 are opaque and average 80, the logo gets the
        // light card. With 95 opaque samples, more than 92%, it keeps the dark card.
        return opaque > 0 && opaque <= sampled * 0.92 && luminance / opaque < 120;
    }

    /// <summary>
    /// Storing the card choice with the image means a cache hit never rescans the pixels.
    /// </summary>
    private sealed record Entry(BitmapSource Image, bool NeedsLight);
}
