/*
 * Watches the selected microphone and can mute the default playback device while the user speaks,
 * unmuting it after a pause. Each capture buffer is reduced on the capture thread to a smoothed
 * RMS level plus a zero-crossing rate and crest factor. The level is then handed to the UI
 * dispatcher, which decides whether the buffer is speech, drives the flashing alert, mutes and
 * appends to the graph queue. A 33 ms timer redraws the graph from that queue, and a 200 ms timer
 * unmutes once the time since the last speech buffer exceeds the delay in the pause box. Saved
 * settings are loaded into the controls before any handlers are attached, and each later control
 * change is saved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using AudioSwitcher.AudioApi.CoreAudio;

namespace MuteMate
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced on every call to StartAudioCapture, which stops and disposes the previous
        /// instance first; OnClosed releases the last one.
        /// </summary>
        private WaveInEvent waveIn;
        private DispatcherTimer alertTimer;
        private DispatcherTimer graphTimer;
        private Polyline audioLine;
        /// <summary>
        /// One smoothed level per capture buffer, capped at maxPoints; it is only enqueued inside
        /// the dispatcher callback and read in DrawAudioLine, so all access is on the UI thread.
        /// </summary>
        private Queue<float> audioValues;

        private bool alertVisible = false;
        /// <summary>
        /// DrawAudioLine places one point per x pixel from 0, so a full queue spans x 0 to 559.
        /// </summary>
        private int maxPoints = 560; // Number of graph points

        private CoreAudioDevice defaultDevice;
        /// <summary>
        /// Tracks only mutes done by this window; the unmute timer and OnClosed undo a mute only
        /// when it is set.
        /// </summary>
        private bool isMuted = false;
        /// <summary>
        /// Fallback pause, used by GetPauseDelayMs when the pause box does not hold an integer.
        /// </summary>
        private readonly int unmuteDelayMs = 3000;
        private readonly Queue<float> recentValues = new Queue<float>();
        private readonly int autoThresholdWindow = 45;
        private bool isAutoThreshold => AutoThresholdCheckBox.IsChecked == true;

        private DateTime lastSpeechTime;

        /// <summary>
        /// Written only by OnDataAvailable on the capture thread; the UI callback receives a copy.
        /// </summary>
        private float smoothedLevel = 0f;

        public MainWindow()
        {
            InitializeComponent();

            // Load saved settings
            ThresholdSlider.Value = MuteMate.Properties.Settings.Default.Threshold;
            // Set explicitly because the slider's ValueChanged handler is attached further down,
            // so loading the slider updates nothing else.
            ThresholdValue.Text = $"{ThresholdSlider.Value:0.00}";
            AlwaysOnTopCheckBox.IsChecked = MuteMate.Properties.Settings.Default.AlwaysOnTop;
            PauseOnSpeechCheckBox.IsChecked = MuteMate.Properties.Settings.Default.PauseOnSpeech;
            PauseTimeBox.Text = MuteMate.Properties.Settings.Default.PauseTime;
            AutoThresholdCheckBox.IsChecked = MuteMate.Properties.Settings.Default.AutoThreshold;
            Topmost = MuteMate.Properties.Settings.Default.AlwaysOnTop;

            // Init audio buffer and Polyline
            audioValues = new Queue<float>();
            audioLine = new Polyline
            {
                Stroke = Brushes.Lime,
                StrokeThickness = 2
            };
            AudioCanvas.Children.Add(audioLine);

            // Populate MicrophoneComboBox with available input devices
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                // Each item starts with the WaveIn device number, which equals its list index;
                // StartAudioCapture uses SelectedIndex directly as the device number.
                var caps = WaveInEvent.GetCapabilities(i);
                MicrophoneComboBox.Items.Add($"{i}: {caps.ProductName}");
            }

            // Select saved or default microphone
            if (MicrophoneComboBox.Items.Count > 0)
            {
                // The saved index is range-checked because the device count can change, e.g. a
                // saved 3 with two devices falls back to 0. SelectionChanged is not yet attached
                // here, so capture starts later in the constructor.
                int savedMicIndex = MuteMate.Properties.Settings.Default.SelectedMic;
                if (savedMicIndex >= 0 && savedMicIndex < MicrophoneComboBox.Items.Count)
                    MicrophoneComboBox.SelectedIndex = savedMicIndex;
                else
                    MicrophoneComboBox.SelectedIndex = 0; // Fallback
            }

            // Link events
            ThresholdSlider.ValueChanged += (s, e) =>
            {
                ThresholdValue.Text = $"{ThresholdSlider.Value:0.00}";
                MuteMate.Properties.Settings.Default.Threshold = ThresholdSlider.Value;
                MuteMate.Properties.Settings.Default.Save();
            };

            AlwaysOnTopCheckBox.Checked += (s, e) => { Topmost = true; MuteMate.Properties.Settings.Default.AlwaysOnTop = true; MuteMate.Properties.Settings.Default.Save(); };
            AlwaysOnTopCheckBox.Unchecked += (s, e) => { Topmost = false; MuteMate.Properties.Settings.Default.AlwaysOnTop = false; MuteMate.Properties.Settings.Default.Save(); };
            PauseOnSpeechCheckBox.Checked += (s, e) => { MuteMate.Properties.Settings.Default.PauseOnSpeech = true; MuteMate.Properties.Settings.Default.Save(); };
            PauseOnSpeechCheckBox.Unchecked += (s, e) => { MuteMate.Properties.Settings.Default.PauseOnSpeech = false; MuteMate.Properties.Settings.Default.Save(); };
            AutoThresholdCheckBox.Checked += (s, e) => { MuteMate.Properties.Settings.Default.AutoThreshold = true; MuteMate.Properties.Settings.Default.Save(); };
            AutoThresholdCheckBox.Unchecked += (s, e) => { MuteMate.Properties.Settings.Default.AutoThreshold = false; MuteMate.Properties.Settings.Default.Save(); };
            // A parsed pause moves lastSpeechTime back by that many seconds, so the next
            // mute-timer tick sees the pause as already over. With "5", elapsed time just exceeds
            // 5000 ms and a muted device is unmuted.
            PauseTimeBox.TextChanged += (s, e) => { MuteMate.Properties.Settings.Default.PauseTime = PauseTimeBox.Text; MuteMate.Properties.Settings.Default.Save(); if (int.TryParse(PauseTimeBox.Text, out int val)) { lastSpeechTime = DateTime.Now.AddMilliseconds(-val * 1000); } };
            // Saves the new index and restarts capture on the newly chosen device.
            MicrophoneComboBox.SelectionChanged += (s, e) => { MuteMate.Properties.Settings.Default.SelectedMic = MicrophoneComboBox.SelectedIndex; MuteMate.Properties.Settings.Default.Save(); StartAudioCapture(); };
            AlwaysOnTopCheckBox.Checked += (s, e) => Topmost = true;
            AlwaysOnTopCheckBox.Unchecked += (s, e) => Topmost = false;

            // Alert timer (flashing)
            alertTimer = new DispatcherTimer();
            alertTimer.Interval = TimeSpan.FromMilliseconds(300);
            alertTimer.Tick += (s, e) =>
            {
                // Toggles on every 300 ms tick, giving a blink with a 600 ms period while speech
                // continues.
                AlertBorder.Visibility = alertVisible ? Visibility.Hidden : Visibility.Visible;
                alertVisible = !alertVisible;
            };

            // Graph timer
            graphTimer = new DispatcherTimer();
            graphTimer.Interval = TimeSpan.FromMilliseconds(33); // ~30 fps
            graphTimer.Tick += (s, e) => DrawAudioLine();
            graphTimer.Start();

            // The playback device is fetched once; muting and unmuting always act on this
            // instance.
            defaultDevice = new CoreAudioController().DefaultPlaybackDevice;
            // MinValue makes any pause count as elapsed before the first speech.
            lastSpeechTime = DateTime.MinValue;

            var muteTimer = new DispatcherTimer();
            muteTimer.Interval = TimeSpan.FromMilliseconds(200);
            muteTimer.Tick += (s, e) =>
            {
                // Example: pause box "2" gives 2000 ms, so the device is unmuted on the first tick
                // more than 2 s after the last speech buffer.
                if (isMuted && (DateTime.Now - lastSpeechTime).TotalMilliseconds > GetPauseDelayMs())
                {
                    defaultDevice.Mute(false);
                    isMuted = false;
                }
            };
            muteTimer.Start();

            StartAudioCapture();

            // Add listener to update delay on change
            PauseTimeBox.TextChanged += (s, e) =>
            {
                if (int.TryParse(PauseTimeBox.Text, out int val))
                {
                    lastSpeechTime = DateTime.Now.AddMilliseconds(-val * 1000);
                }
            };
        }

        private void StartAudioCapture()
        {
            // The old device is stopped and disposed before a new one opens, so only one device
            // feeds OnDataAvailable.
            waveIn?.StopRecording();
            waveIn?.Dispose();
            // With no input device there is nothing to open; the window then shows no level.
            if (WaveInEvent.DeviceCount == 0) return;
            // With no selection (-1), device 0 is used.
            int deviceNumber = MicrophoneComboBox.SelectedIndex >= 0 ? MicrophoneComboBox.SelectedIndex : 0;
            waveIn = new WaveInEvent();
            waveIn.DeviceNumber = deviceNumber;
            // NAudio's WaveFormat(rate, channels) is 16-bit PCM, which is why OnDataAvailable
            // reads two-byte samples.
            waveIn.WaveFormat = new WaveFormat(44100, 1);
            waveIn.DataAvailable += OnDataAvailable;
            waveIn.StartRecording();
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            int bytesPerSample = 2;

            // RMS
            float rms = 0;
            // Sums the squares of normalized samples. The RMS divides this by the sample count,
            // and an empty buffer yields 0.
            for (int i = 0; i < e.BytesRecorded; i += bytesPerSample)
            {
                short sample = BitConverter.ToInt16(e.Buffer, i);
                // Dividing by 32768 maps a 16-bit sample into the range -1 to just under 1.
                float sample32 = sample / 32768f;
                rms += sample32 * sample32;
            }
            int sampleCount = e.BytesRecorded / bytesPerSample;
            float rmsValue = sampleCount > 0 ? (float)Math.Sqrt(rms / sampleCount) : 0f;

            // Magnitude scaling
            float mag = Math.Min(1.0f, rmsValue * 10f);

            // Calculate Zero Crossing Rate
            int zeroCrossings = 0;
            int validSamples = 0;
            float sumAbs = 0f;
            float maxAbs = 0f;
            short prevSample = 0;

            for (int i = 0; i < e.BytesRecorded; i += bytesPerSample)
            {
                short sample = BitConverter.ToInt16(e.Buffer, i);
                float s = sample / 32768f;
                sumAbs += Math.Abs(s);
                if (Math.Abs(s) > maxAbs) maxAbs = Math.Abs(s);

                // Only a strict sign change counts. A zero sample becomes prevSample, so +, 0, -
                // is not a crossing, and the first sample never counts because prevSample starts
                // at 0.
                if ((prevSample < 0 && sample > 0) || (prevSample > 0 && sample < 0))
                    zeroCrossings++;
                prevSample = sample;
                validSamples++;
            }
            // zcr is crossings per sample; crest is peak over mean absolute value, e.g. peak 0.5
            // and mean 0.1 give 5.
            float zcr = validSamples > 0 ? (float)zeroCrossings / validSamples : 0f;
            float avgAbs = validSamples > 0 ? sumAbs / validSamples : 0f;
            float crest = avgAbs > 0f ? maxAbs / avgAbs : 0f; // Crest factor: peak to average ratio

            // Attack/Release smoothing
            float attackFactor = 0.6f;  // faster reaction
            // Rising levels close 60% of the gap and falling ones 25%: from 0.2, mag 0.7 gives
            // 0.5, and from 0.5, mag 0 then gives 0.375.
            float releaseFactor = 0.25f; // quick fall back

            if (mag > smoothedLevel)
            {
                smoothedLevel += (mag - smoothedLevel) * attackFactor;
            }
            else
            {
                smoothedLevel += (mag - smoothedLevel) * releaseFactor;
            }

            // The UI work runs later, so it takes this buffer's level, not the field's value then.
            float level = smoothedLevel;

            // Scaling to UI
            this.Dispatcher.InvokeAsync(() => {
                // The mask shrinks as the level rises (level 0 gives width 560, level 1 gives 0)
                // and moves 25% of the way toward that target per buffer.
                double maskMax = 560;
                double maskWidth = maskMax * (1 - level);
                AudioMask.Width += (maskWidth - AudioMask.Width) * 0.25;

                bool isSpeech = false;
                bool isMusicOrNoise = false;

                if (isAutoThreshold)
                {
                    // Keeps at most autoThresholdWindow (45) recent levels; adaptation starts once
                    // there are 21.
                    recentValues.Enqueue(level);
                    if (recentValues.Count > autoThresholdWindow)
                        recentValues.Dequeue();

                    // Adapt threshold only when enough data
                    if (recentValues.Count > 20)
                    {
                        // Use the mean of the lowest 20% as "silence"
                        var sorted = recentValues.ToArray();
                        Array.Sort(sorted);
                        // Averages the lowest fifth, at least one value: 21 to 24 values give 4,
                        // and 45 values give 9.
                        int idx = Math.Max(1, sorted.Length / 5);
                        float silence = 0;
                        for (int i = 0; i < idx; i++)
                            silence += sorted[i];
                        silence /= idx;

                        // Add a margin above silence
                        double autoThreshold = silence + 0.06; // Margin

                        // Limit threshold to a reasonable value
                        if (autoThreshold < 0.08) autoThreshold = 0.08;
                        // Clamps the target to 0.08 to 0.20, e.g. silence 0.01 plus 0.06 gives
                        // 0.07, raised to 0.08.
                        if (autoThreshold > 0.20) autoThreshold = 0.20;

                        // Adapt ThresholdSlider value according to auto mode
                        ThresholdSlider.Value = ThresholdSlider.Value * 0.95 + autoThreshold * 0.05;
                    }
                }

                // A buffer with many crossings, sharp peaks and a level above 0.08 is classed as
                // music or noise and is never speech, whatever the threshold.
                isMusicOrNoise = (zcr > 0.3f && crest > 3.5f && level > 0.08f);
                isSpeech = !isMusicOrNoise && (level > ThresholdSlider.Value);

                if (isSpeech)
                {
                    // Each speech buffer resets the pause, pushing the unmute further out.
                    lastSpeechTime = DateTime.Now;
                    // Starting only when stopped keeps the blink phase, and showing the border at
                    // once avoids waiting a full 300 ms tick.
                    if (!alertTimer.IsEnabled)
                    {
                        alertTimer.Start();
                        AlertBorder.Visibility = Visibility.Visible;
                    }
                    // Mutes only when the option is on; isMuted keeps repeated speech buffers from
                    // muting again.
                    if (PauseOnSpeechCheckBox.IsChecked == true && !isMuted)
                    {
                        defaultDevice.Mute(true);
                        isMuted = true;
                    }
                }
                else
                {
                    // A single non-speech buffer stops the blink and hides the border immediately.
                    alertTimer.Stop();
                    AlertBorder.Visibility = Visibility.Hidden;
                    alertVisible = false;
                }

                // Add values for graph
                audioValues.Enqueue(level);
                // Drops the oldest level so the graph scrolls left once full.
                if (audioValues.Count > maxPoints) audioValues.Dequeue();
            });
        }

        private int GetPauseDelayMs()
        {
            // The box is read as whole seconds, e.g. "4" gives 4000 ms; zero or a negative number
            // lets the next timer tick unmute.
            if (int.TryParse(PauseTimeBox.Text, out int sec))
                return sec * 1000;
            return unmuteDelayMs;
        }

        private void DrawAudioLine()
        {
            // Rebuilds the whole canvas each frame from the threshold slider and audioValues.
            AudioCanvas.Children.Clear();

            // Draw Threshold line
            double ThresholdY = AudioCanvas.Height - (ThresholdSlider.Value * AudioCanvas.Height);
            // Canvas y grows downward, so a value is drawn at Height minus value times Height;
            // height 100 and threshold 0.15 give y 85.
            Line ThresholdLine = new Line
            {
                X1 = 0,
                Y1 = ThresholdY,
                X2 = AudioCanvas.Width,
                Y2 = ThresholdY,
                Stroke = Brushes.OrangeRed,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 2 },
            };
            AudioCanvas.Children.Add(ThresholdLine);

            // Draw Waveform Graph
            Polyline waveform = new Polyline
            {
                StrokeThickness = 2
            };

            // Color gradient (green, yellow, redish)
            var gradient = new GradientStopCollection
{
    new GradientStop(Colors.Lime, 0),
    new GradientStop(Colors.Yellow, 0.5),
    new GradientStop(Colors.Red, 1)
};

            int x = 0;
            foreach (var value in audioValues)
            {
                double y = AudioCanvas.Height - (value * AudioCanvas.Height);
                waveform.Points.Add(new System.Windows.Point(x, y));
                x++;
            }
            // Brush based on last point
            if (audioValues.Count > 0)
            {
                // Ends with the newest level, which sets the colour of the whole line.
                float lastValue = 0;
                foreach (var v in audioValues) lastValue = v;
                waveform.Stroke = new SolidColorBrush(GetGradientColor(lastValue, gradient));
            }

            AudioCanvas.Children.Add(waveform);
        }

        // Color function
        private System.Windows.Media.Color GetGradientColor(float value, GradientStopCollection gradient)
        {
            // Values above 1 are clamped to the last stop.
            double offset = Math.Min(1, value);
            GradientStop s = gradient[0];
            GradientStop e = gradient[gradient.Count - 1];
            // Finds the stop pair around the value: 0.75 falls between Yellow (255,255,0) and Red
            // (255,0,0) with local offset 0.5, giving green 127 after truncation.
            for (int i = 0; i < gradient.Count - 1; i++)
            {
                if (offset >= gradient[i].Offset && offset <= gradient[i + 1].Offset)
                {
                    s = gradient[i]; e = gradient[i + 1];
                    break;
                }
            }
            // Two stops at the same offset would divide by zero, so the start colour is used.
            double localOffset = (e.Offset - s.Offset) == 0 ? 0 : ((offset - s.Offset) / (e.Offset - s.Offset));
            byte red = (byte)(s.Color.R + (e.Color.R - s.Color.R) * localOffset);
            byte green = (byte)(s.Color.G + (e.Color.G - s.Color.G) * localOffset);
            byte blue = (byte)(s.Color.B + (e.Color.B - s.Color.B) * localOffset);
            return System.Windows.Media.Color.FromRgb(red, green, blue);
        }

        /// <summary>
        /// Stops capture before the window goes away, so DataAvailable no longer queues UI work,
        /// and unmutes the playback device if speech muted it. isMuted stays set, so UI work
        /// queued before the stop does not mute it again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            waveIn?.StopRecording();
            waveIn?.Dispose();
            if (isMuted) defaultDevice.Mute(false);
            base.OnClosed(e);
        }
    }
}
