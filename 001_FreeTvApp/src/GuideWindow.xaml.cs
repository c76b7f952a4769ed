using System.Windows;

namespace FreeTv.App;

// A modal over the channel list for the programme guide's URL.
//
// The work happens in HomeViewModel.SetGuideUrl. This window stays WPF-shaped: it's given the
// value and a way to commit it, and it decides - because only it has a user to show the answer
// to - when the dialog has to stay open for a correction. Save is the default button, so Enter
// saves through the same validation; Cancel is the cancel button, so Esc closes without saving.
internal sealed partial class GuideWindow : Window
{
    /// <summary>
    /// Returns null on success, or the message to show; the window only stays open on a non-null
    /// result.
    /// </summary>
    private readonly Func<string, string?> _save;

    public GuideWindow(string url, Func<string, string?> save)
    {
        InitializeComponent();
        _save = save;
        UrlBox.Text = url;

        // Focused and selected, because the interesting action in this window is replacing
        // the URL.
        Loaded += (_, _) =>
        {
            UrlBox.Focus();
            UrlBox.SelectAll();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A failed save leaves the dialog open with the previous error replaced, so the user can
        // correct the text and press Enter again.
        var error = _save(UrlBox.Text);

        if (error is null)
        {
            DialogResult = true;
            return;
        }

        ErrorText.Text = error;
        ErrorText.Visibility = Visibility.Visible;
    }
}
