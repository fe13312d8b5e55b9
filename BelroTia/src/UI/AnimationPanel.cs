/*
 * Builds the right-hand WPF panel and wires its controls to a CameraAnimator and a
 * ViewportRecorder, both created around the shared D3D11 view. Keyframes live in the animator's
 * list, and the ListBox is rebuilt from that list after every edit, so a list index is always a
 * keyframe index. Recording begins only after a save dialog succeeds. Record sweep sets a flag so
 * that the animator's Finished event ends the recording. A 250 ms timer keeps the button labels
 * and elapsed time current, and Shutdown stops the timer and animation and then finalizes any
 * recording.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelroTia.Recording;
using BelroTia.Rendering;
using Microsoft.Win32;

namespace BelroTia.UI;

/// <summary>
/// Right-hand panel: camera keyframes, a smooth GPU sweep through them,
/// auto-orbit, and recording the viewport to an MP4 file.
/// </summary>
public sealed class AnimationPanel : StackPanel
{
    private readonly D3D11HostControl _view;
    private readonly CameraAnimator _animator;
    private readonly ViewportRecorder _recorder;

    private readonly ListBox _keyframeList = new() { Height = 120, Margin = new Thickness(0, 2, 0, 4) };
    private readonly Button _playButton;
    private readonly CheckBox _loopBox;
    private readonly CheckBox _easeBox;
    private readonly ComboBox _frameRateCombo = new() { Width = 70 };
    private readonly Button _recordButton;
    private readonly Button _recordSweepButton;
    private readonly TextBlock _recordStatus;
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
    /// <summary>
    /// Set only by RecordSweep and cleared by StopRecording and the failure handler, so a sweep
    /// started with Play sweep never ends a recording started by hand.
    /// </summary>
    private bool _stopRecordingWhenSweepEnds;

    /// <summary>Raised when recording starts or stops, so the window can refresh its title.</summary>
    public event Action<bool>? RecordingChanged;

    public AnimationPanel(D3D11HostControl view)
    {
        _view = view;
        _animator = new CameraAnimator(view);
        _recorder = new ViewportRecorder(view);
        // Subscribed in the constructor, before any sweep can play, so every finish refreshes the
        // play button and can end a sweep recording.
        _animator.Finished += OnSweepFinished;

        Children.Add(Ui.Section("Auto-orbit", Ui.Stack(
            Ui.Hint("Start/stop with the Auto-orbit button above the view."),
            Ui.Slider("Seconds per turn", 4, 60, view.AutoOrbitSecondsPerTurn,
                v => $"{v:0} s", v => view.AutoOrbitSecondsPerTurn = (float)v, out _),
            Ui.CheckBox("Reverse direction", false, on => view.AutoOrbitReverse = on))));

        // Double-clicking a row jumps the camera to that keyframe (see GoToSelected).
        _keyframeList.MouseDoubleClick += (_, _) => GoToSelected();
        _playButton = Ui.Button("Play sweep", TogglePlay);
        _loopBox = Ui.CheckBox("Loop", _animator.Loop, on => _animator.Loop = on);
        _easeBox = Ui.CheckBox("Smooth start and stop", _animator.EaseInOut, on => _animator.EaseInOut = on);

        Children.Add(Ui.Section("Camera sweep", Ui.Stack(
            Ui.Hint("Move the camera to a view you like and click Add view. Add two or more; the sweep glides through them in order. Double-click a view to jump to it."),
            _keyframeList,
            Ui.Row(Ui.Button("Add view", AddView), Ui.Button("Replace", ReplaceSelected, "Replace the selected view with the current camera"), Ui.Button("Remove", RemoveSelected)),
            Ui.Row(Ui.Button("Clear all", ClearViews), Ui.Button("Turntable preset", MakeTurntable, "A full 360 degree turn around the model, starting from the current view")),
            Ui.Slider("Sweep length", 2, 60, _animator.DurationSeconds, v => $"{v:0} s", v => _animator.DurationSeconds = (float)v, out _),
            _loopBox, _easeBox, _playButton)));

        // Items are boxed ints; StartRecording pattern-matches SelectedItem as int and falls back
        // to 30.
        _frameRateCombo.Items.Add(30);
        _frameRateCombo.Items.Add(60);
        _frameRateCombo.SelectedIndex = 0;
        _recordButton = Ui.Button("Start recording", ToggleRecording);
        _recordSweepButton = Ui.Button("Record sweep", RecordSweep, "Plays the sweep once from the start and records exactly that");
        _recordStatus = Ui.Hint("Not recording.");

        Children.Add(Ui.Section("Recording", Ui.Stack(
            Ui.CheckBox("Show mouse pointer in video", false, on => _recorder.ShowCursor = on),
            Ui.Row(Ui.Label("Frame rate  "), _frameRateCombo),
            Ui.Row(_recordButton, _recordSweepButton),
            _recordStatus,
            Ui.Hint("Records only the 3D view (no toolbar, panels or pointer) as an .mp4, at the view's current size -- go fullscreen first for a bigger video. Resizing the window while recording pauses capture until it's back to the original size."))));

        // Polling picks up changes the panel is not told about directly, such as elapsed time,
        // frame count and the pause caused by a resize.
        _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _statusTimer.Tick += (_, _) => UpdateRecordingUi();
        _statusTimer.Start();

        // The handler is posted to the panel's dispatcher because it updates controls and shows a
        // dialog. It also clears the sweep flag so a later sweep finish does not try to stop a
        // recording that has already ended.
        _recorder.Failed += message => Dispatcher.BeginInvoke(new Action(() =>
        {
            _stopRecordingWhenSweepEnds = false;
            UpdateRecordingUi();
            RecordingChanged?.Invoke(false);
            _recordStatus.Text = "Recording failed.";
            MessageBox.Show(Window.GetWindow(this), "Recording stopped because of an error:\n" + message,
                "BelroTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }));
    }

    /// <summary>Stops animation and finalizes any in-progress recording.</summary>
    public void Shutdown()
    {
        _statusTimer.Stop();
        _animator.Stop();
        // The recorder is stopped only if it is recording, so Shutdown is harmless when nothing
        // was captured.
        if (_recorder.IsRecording) _recorder.Stop();
    }

    private void AddView()
    {
        // Appends the current camera as the last keyframe and selects the new row.
        _animator.Keyframes.Add(_view.Camera);
        RefreshKeyframeList(select: _animator.Keyframes.Count - 1);
    }

    private void ReplaceSelected()
    {
        int index = _keyframeList.SelectedIndex;
        if (index >= 0)
        {
            _animator.Keyframes[index] = _view.Camera;
            RefreshKeyframeList(select: index);
        }
    }

    private void RemoveSelected()
    {
        int index = _keyframeList.SelectedIndex;
        if (index >= 0)
        {
            _animator.Keyframes.RemoveAt(index);
            // Keeps the selection at the same position or moves it to the new last row; for
            // example, removing index 2 of 3 selects min(2, 1) = 1, and removing the only view
            // gives -1, which clears the selection.
            RefreshKeyframeList(select: Math.Min(index, _animator.Keyframes.Count - 1));
        }
    }

    private void ClearViews()
    {
        // Any running sweep is stopped before the list it plays through is emptied.
        _animator.Stop();
        _animator.Keyframes.Clear();
        RefreshKeyframeList(select: -1);
    }

    private void MakeTurntable()
    {
        _animator.MakeTurntable(_view.Camera);
        _loopBox.IsChecked = true;
        _easeBox.IsChecked = false;
        RefreshKeyframeList(select: 0);
    }

    private void GoToSelected()
    {
        int index = _keyframeList.SelectedIndex;
        if (index >= 0)
        {
            _animator.Stop();
            // The sweep is stopped before the camera moves, and the play button is then reset to
            // match.
            _view.Camera = _animator.Keyframes[index];
            UpdatePlayButton();
        }
    }

    private void TogglePlay()
    {
        if (_animator.IsPlaying)
        {
            _animator.Stop();
        }
        else if (!_animator.Play(false))
        {
            MessageBox.Show(Window.GetWindow(this), "Add at least two views first (or use the Turntable preset).",
                "BelroTia");
        }
        UpdatePlayButton();
    }

    private void RefreshKeyframeList(int select)
    {
        _keyframeList.Items.Clear();
        // Clamped so the distance ratio never divides by zero; for example, a distance of 3 with a
        // radius of 1.5 shows "2.0x away", and a yaw of π/2 shows "90 deg around".
        float radius = Math.Max(_view.ModelRadius, 0.0001f);
        for (int i = 0; i < _animator.Keyframes.Count; i++)
        {
            CameraState c = _animator.Keyframes[i];
            _keyframeList.Items.Add(
                $"View {i + 1}:  {c.Yaw * 180 / Math.PI:0} deg around, {c.Pitch * 180 / Math.PI:0} deg up, {c.Distance / radius:0.0}x away");
        }
        // A value of -1 leaves no row selected.
        _keyframeList.SelectedIndex = select;
    }

    private void UpdatePlayButton()
        => _playButton.Content = _animator.IsPlaying ? "Stop sweep" : "Play sweep";

    private void ToggleRecording()
    {
        if (_recorder.IsRecording) StopRecording();
        else StartRecording();
    }

    private bool StartRecording()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save recording as",
            Filter = "MP4 video|*.mp4",
            FileName = $"BelroTia {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        // ShowDialog returns bool?, so a cancel (false) or a null both return false without
        // starting anything; RecordSweep depends on this result.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return false;

        int fps = _frameRateCombo.SelectedItem is int selected ? selected : 30;
        _recorder.Start(dialog.FileName, fps);
        UpdateRecordingUi();
        RecordingChanged?.Invoke(true);
        return true;
    }

    private void StopRecording()
    {
        _stopRecordingWhenSweepEnds = false;
        // Stop returns the saved path, or null when nothing was written, which selects the status
        // message below.
        string? path = _recorder.Stop();
        UpdateRecordingUi();
        RecordingChanged?.Invoke(false);
        _recordStatus.Text = path != null ? $"Saved: {System.IO.Path.GetFileName(path)} (in {System.IO.Path.GetDirectoryName(path)})" : "Nothing was recorded.";
    }

    /// <summary>Plays the sweep once from the start and records exactly that.</summary>
    private void RecordSweep()
    {
        // Ignored while recording; UpdateRecordingUi also disables this button then.
        if (_recorder.IsRecording) return;
        // Checked before the save dialog so the user is never asked for a file name for a sweep
        // that cannot play.
        if (!_animator.CanPlay)
        {
            MessageBox.Show(Window.GetWindow(this), "Add at least two views first (or use the Turntable preset).",
                "BelroTia");
            return;
        }
        // Recording starts and the flag is set before Play(true), so the capture is already
        // running when the sweep begins and its Finished event will stop it.
        if (!StartRecording()) return;
        _stopRecordingWhenSweepEnds = true;
        _animator.Play(true);
        UpdatePlayButton();
    }

    private void OnSweepFinished()
    {
        UpdatePlayButton();
        // Both conditions are needed: a sweep started by hand or a recording that already failed
        // must not trigger StopRecording.
        if (_stopRecordingWhenSweepEnds && _recorder.IsRecording)
            StopRecording();
    }

    private void UpdateRecordingUi()
    {
        UpdatePlayButton();
        _recordButton.Content = _recorder.IsRecording ? "Stop recording" : "Start recording";
        _recordSweepButton.IsEnabled = !_recorder.IsRecording;
        if (_recorder.IsRecording)
        {
            TimeSpan elapsed = _recorder.Elapsed;
            string paused = _recorder.SkippingResizedFrames ? "  (paused: window size changed)" : string.Empty;
            // Shows whole minutes and zero-padded seconds; for example, 125 s is shown as "2:05".
            _recordStatus.Text = $"Recording  {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}  ({_recorder.FramesWritten} frames){paused}";
        }
    }
}
