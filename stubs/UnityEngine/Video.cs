// Stand-in for Unity's UnityEngine.Video: the player keeps its settings and play state; the host raises the
// clip's end with ReachLoopPoint.
using System.Collections.Generic;

namespace UnityEngine.Video
{
    /// <summary>
    /// Video player settings are kept, but nothing decodes or advances frames; the clip end fires
    /// only when the host calls ReachLoopPoint.
    /// </summary>
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoClip : Object
    {
        public ushort audioTrackCount { get; set; }
        public ulong frameCount { get; set; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler loopPointReached;

        readonly Dictionary<ushort, bool> tracksEnabled = new Dictionary<ushort, bool>();
        readonly Dictionary<ushort, bool> tracksMuted = new Dictionary<ushort, bool>();
        readonly Dictionary<ushort, float> trackVolumes = new Dictionary<ushort, float>();

        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoClip clip { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public long frame { get; set; }
        public ulong frameCount => clip ? clip.frameCount : 0;
        public ushort controlledAudioTrackCount { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }

        /// <summary>
        /// Only flips isPlaying; unlike Unity, nothing is prepared and frame never moves.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
        public void EnableAudioTrack(ushort trackIndex, bool enabled) => tracksEnabled[trackIndex] = enabled;
        public bool IsAudioTrackEnabled(ushort trackIndex) => tracksEnabled.TryGetValue(trackIndex, out var on) && on;
        public void SetDirectAudioMute(ushort trackIndex, bool mute) => tracksMuted[trackIndex] = mute;
        public bool GetDirectAudioMute(ushort trackIndex) => tracksMuted.TryGetValue(trackIndex, out var mute) && mute;
        public void SetDirectAudioVolume(ushort trackIndex, float volume) => trackVolumes[trackIndex] = volume;

        /// <summary>The host: the clip has played to its end.</summary>
        public void ReachLoopPoint() => loopPointReached?.Invoke(this);
    }
}
