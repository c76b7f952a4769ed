namespace FreeTv.App;

// Volume and mute, remembered for the session rather than for the player instance: the player is
// a dialog now, opened and closed per channel, and reopening for the next channel should sound
// the same as the last. Lives beside the shared LibVLC instance rather than inside any one
// PlayerViewModel for exactly that reason.
internal sealed class PlayerSettings
{
    /// <summary>
    /// Defaults apply once per session: every PlayerSettings starts unmuted at volume 80, and
    /// MainWindow builds only one.
    /// </summary>
    public bool Muted { get; set; }
    public int Volume { get; set; } = 80;
}
