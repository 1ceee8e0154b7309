// Stand-in for the Windows Core Audio library AudioSwitcher.AudioApi.CoreAudio, which is not
// served here. It holds only the members MainWindow calls and mutes nothing: Mute writes a
// Trace line and reports the state it was asked for.
using System.Diagnostics;

namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioController
    {
        public CoreAudioController()
        {
            DefaultPlaybackDevice = new CoreAudioDevice();
        }

        public CoreAudioDevice DefaultPlaybackDevice { get; }
    }

    public class CoreAudioDevice
    {
        /// <summary>
        /// Returns whether the device is now muted.
        /// </summary>
        public bool Mute(bool mute)
        {
            Trace.WriteLine(mute ? "Playback muted" : "Playback unmuted");
            return mute;
        }
    }
}
