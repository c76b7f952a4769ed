// Stand-in for LibVLCSharp.WPF's VideoView, which is not served here. A video renderer is not
// rebuilt: this plain control holds the MediaPlayer it is given and draws nothing, so the window
// program builds off Windows. On Windows the project references the real package instead.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    /// <summary>The player whose video this view would show.</summary>
    public MediaPlayer? MediaPlayer { get; set; }
}
