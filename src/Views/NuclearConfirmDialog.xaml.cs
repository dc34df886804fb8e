/*
 * Guards a destructive wipe behind two gates: the user must type an exact phrase derived from the
 * target, then hold the button down for ten seconds. Typing the phrase enables the button, and
 * pressing it starts a 100 ms timer whose ticks fill the progress bar. Releasing the button,
 * leaving it, or editing the text resets the hold. Only a completed hold sets DialogResult to
 * true, while Cancel sets it to false.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ITMultiTool.Models;

namespace ITMultiTool.Views;

public partial class NuclearConfirmDialog : Window
{
    private readonly SanitizerTarget _target;
    private readonly WipeAlgorithm _algorithm;
    private readonly string _requiredPhrase;
    private readonly DispatcherTimer _holdTimer;
    /// <summary>
    /// Counts ticks times 100 rather than wall-clock time, so a full hold is always 100 ticks.
    /// </summary>
    private int _elapsedMilliseconds;
    private const int TotalHoldMilliseconds = 10000;

    public NuclearConfirmDialog(SanitizerTarget target, WipeAlgorithm algorithm)
    {
        InitializeComponent();
        _target = target;
        _algorithm = algorithm;

        // Set challenge phrase requirement
        if (_target.TargetMode == TargetMode.Partition && !string.IsNullOrEmpty(_target.PartitionLetter))
        {
            _requiredPhrase = $"CONFIRM WIPE {_target.PartitionLetter.ToUpperInvariant()}";
        }
        else if (_target.TargetMode == TargetMode.FileFolder)
        {
            // Spaces become underscores and the result is cut to 20 characters, so a model "my
            // notes" gives "SHRED MY_NOTES".
            var name = _target.Model.Replace(" ", "_").ToUpperInvariant();
            if (name.Length > 20) name = name.Substring(0, 20);
            _requiredPhrase = $"SHRED {name}";
        }
        else
        {
            // Physical disk: Type first two words of the drive model to unlock
            var parts = _target.Model.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Takes up to two words, so a model "abc def ghi" yields "DESTROY ABC DEF".
            var modelPrefix = string.Join(" ", parts.Take(2)).ToUpperInvariant();
            _requiredPhrase = $"DESTROY {modelPrefix}";
        }

        TxtTargetName.Text = _target.DisplayName;
        TxtTargetSize.Text = _target.SizeDisplay;
        TxtAlgorithm.Text = algorithm.ToString();
        TxtRequiredPhrase.Text = _requiredPhrase;

        // Initialize hold timer
        _holdTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100) // fast tick for smooth progress bar
        };
        _holdTimer.Tick += HoldTimer_Tick;
    }

    private void TxtInputPhrase_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The comparison is ordinal, so case matters and the user must type the phrase in upper
        // case; only surrounding whitespace is forgiven.
        var isMatch = string.Equals(TxtInputPhrase.Text.Trim(), _requiredPhrase, StringComparison.Ordinal);
        BtnHoldToWipe.IsEnabled = isMatch;

        // Reset hold progress if text changes or fails
        if (!isMatch)
        {
            ResetHold();
        }
    }

    private void BtnHoldToWipe_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && BtnHoldToWipe.IsEnabled)
        {
            // Each press restarts the count from zero rather than resuming.
            _elapsedMilliseconds = 0;
            _holdTimer.Start();
        }
    }

    private void BtnHoldToWipe_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        ResetHold();
    }

    private void BtnHoldToWipe_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        ResetHold();
    }

    private void HoldTimer_Tick(object? sender, EventArgs e)
    {
        _elapsedMilliseconds += 100;
        // At 2500 ms the bar shows 25, and the label rounds 7.5 up to show 8s remaining.
        var progressValue = Math.Clamp((_elapsedMilliseconds / (double)TotalHoldMilliseconds) * 100, 0, 100);
        HoldProgressBar.Value = progressValue;

        // Update label text showing remaining seconds
        var remainingSeconds = (int)Math.Ceiling((TotalHoldMilliseconds - _elapsedMilliseconds) / 1000.0);
        BtnHoldToWipe.Content = $"HOLDING... {remainingSeconds}s REMAINING";

        // After 100 ticks the timer is stopped before the window closes, so no further tick runs.
        if (_elapsedMilliseconds >= TotalHoldMilliseconds)
        {
            _holdTimer.Stop();
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Shared by mouse-up, mouse-leave and phrase mismatch; it also restores the idle label and
    /// empties the bar.
    /// </summary>
    private void ResetHold()
    {
        _holdTimer.Stop();
        _elapsedMilliseconds = 0;
        HoldProgressBar.Value = 0;
        BtnHoldToWipe.Content = "HOLD 10 SECONDS TO COMMENCE WIPE";
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        _holdTimer.Stop();
        DialogResult = false;
        Close();
    }
}
