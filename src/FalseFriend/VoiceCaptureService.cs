/*
 * Turns the local player's outgoing voice into short in-memory phrases, caches phrases per Photon
 * actor, and picks cached clips in a shuffled order. A Harmony prefix hands each PCM buffer the
 * game pushes into its PhotonVoice stream to ReceiveNativeFrame. When no game voice is live and
 * the player is alone, Update instead reads the selected Unity microphone. Both sources go through
 * a locked frame queue tagged with a generation counter, and Update drains that queue on the main
 * thread. ProcessFrame detects speech by energy and builds segments, and FinishSegment trims each
 * one, resamples it to 16 kHz mono, caches it and raises LocalPhraseCaptured. Every capture state
 * change calls ResetPendingCapture, so queued audio from before the change is dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace FalseFriend;

/// <summary>
/// Locally owned component that consumes the game's outgoing PhotonVoice frames, or the
/// selected game microphone for the no-other-player preview fallback.
/// Captured phrases intentionally stay in memory only; no audio is written to disk.
/// </summary>
[DisallowMultipleComponent]
public sealed class VoiceCaptureService : MonoBehaviour
{
    /// <summary>
    /// Rate every cached phrase is resampled to by NormalizePhrase, and the rate that fallback
    /// capture asks the microphone for.
    /// </summary>
    const int OutputRate = 16000;
    /// <summary>
    /// Per-actor cache depth; CachePhrase evicts the oldest phrase once an actor already holds this
    /// many.
    /// </summary>
    const int ClipsPerActor = 8;
    /// <summary>
    /// CachePhrase refuses phrases from a new actor once this many actors have entries.
    /// </summary>
    const int MaxActors = 64;
    /// <summary>
    /// Queue bounds: at most 100 frames or 192000 interleaved samples, which is four seconds of 48
    /// kHz mono.
    /// </summary>
    const int MaxQueuedFrames = 100;
    const int MaxQueuedSamples = 48000 * 4;
    const int MaxFrameSamples = 48000;
    const int MinSampleRate = 8000;
    const int MaxSampleRate = 48000;
    /// <summary>
    /// RMS threshold as a fraction of full scale; a frame at or above it counts as speech.
    /// </summary>
    const double EnergyThreshold = 0.010;
    /// <summary>
    /// Both the window in which a native frame counts as fresh and the delay before the first
    /// fallback attempt.
    /// </summary>
    const float NativeGraceSeconds = 2f;

    /// <summary>
    /// One queued buffer, copied from its source, with the format and generation it was accepted
    /// under.
    /// </summary>
    sealed class CaptureFrame
    {
        internal short[] Samples;
        internal int Rate;
        internal int Channels;
        internal int Generation;
    }

    /// <summary>
    /// Reflected private game fields, resolved once. CanRecord returns false while MutedField or
    /// DeviceField is null, and the other two are skipped when null.
    /// </summary>
    static readonly FieldInfo MutedField = AccessTools.Field(typeof(DataDirector), "toggleMute");
    static readonly FieldInfo DeviceField = AccessTools.Field(typeof(SessionManager), "micDeviceCurrent");
    static readonly FieldInfo RecorderVoiceField = AccessTools.Field(typeof(Recorder), "voice");
    static readonly FieldInfo OverrideMuteField = AccessTools.Field(typeof(PlayerVoiceChat), "overrideMuteTimer");
    /// <summary>
    /// Single live service; the static native-frame path reaches the component through it.
    /// </summary>
    static VoiceCaptureService instance;

    /// <summary>
    /// queueLock guards frames, queuedSamples and queueDiscontinuity, which both the native-frame
    /// thread and Update touch.
    /// </summary>
    readonly object queueLock = new();
    readonly Queue<CaptureFrame> frames = new();
    readonly object cacheLock = new();
    /// <summary>
    /// Phrases per actor number in arrival order, oldest first, guarded by cacheLock.
    /// </summary>
    readonly Dictionary<int, List<VoicePhrase>> phrases = new();
    readonly System.Random random = new();
    readonly List<short> segment = new();
    /// <summary>
    /// Ring buffer of the most recent mono audio, 120 ms at segmentRate, that is prepended when
    /// speech starts.
    /// </summary>
    short[] preRoll = Array.Empty<short>();
    /// <summary>
    /// These three are volatile because ReceiveNativeFrame reads them on the voice thread.
    /// </summary>
    volatile bool requested;
    volatile bool allowNativeFrames;
    volatile LocalVoice expectedVoice;
    int queuedSamples;
    /// <summary>
    /// Bumped by ResetPendingCapture; frames tagged with an older value are discarded.
    /// </summary>
    int generation;
    /// <summary>
    /// Set when Enqueue drops old frames, so the next drain starts a fresh segment instead of
    /// joining audio across the gap.
    /// </summary>
    bool queueDiscontinuity;
    /// <summary>
    /// Stopwatch timestamp of the last accepted native frame; 0 means none since the session was
    /// cleared.
    /// </summary>
    long lastNativeTick;
    /// <summary>
    /// Actor that captured phrases are attributed to; 0 outside a multiplayer room.
    /// </summary>
    int localActor;
    int segmentRate;
    /// <summary>
    /// Silent samples after the last voiced frame and voiced samples in the current segment, both
    /// at segmentRate.
    /// </summary>
    int trailingSilence;
    int speechSamples;
    int preRollPosition;
    int preRollCount;
    bool speaking;
    object observedRoom;
    /// <summary>
    /// False until the first Update, so the first room observation does not count as a room change.
    /// </summary>
    bool observedSession;
    /// <summary>
    /// True while CanRecord allowed capture on the previous Update; used to spot when permission
    /// opens or closes.
    /// </summary>
    bool permissionWasOpen;
    bool applicationPaused;
    float captureStartedAt;
    float nextFallbackAttempt;
    float nextFaultLog;

    Recorder recorder;
    AudioClip microphoneClip;
    string microphoneDevice;
    string lastAllowedDevice;
    int microphonePosition;
    float lastMicrophonePoll;

    public event Action<VoicePhrase> LocalPhraseCaptured;

    /// <summary>
    /// Keeps the first instance and removes only the duplicate component, not its GameObject.
    /// </summary>
    void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Only arms capture; the work happens in Update. The first fallback attempt waits out the
    /// native grace period.
    /// </summary>
    public void StartCapture()
    {
        if (requested)
        {
            return;
        }
        requested = true;
        captureStartedAt = Time.realtimeSinceStartup;
        nextFallbackAttempt = captureStartedAt + NativeGraceSeconds;
    }

    /// <summary>
    /// Clears the flags the native thread checks and drops pending audio. Cached phrases are kept.
    /// </summary>
    public void StopCapture()
    {
        requested = false;
        allowNativeFrames = false;
        expectedVoice = null;
        permissionWasOpen = false;
        ResetPendingCapture();
        StopFallback();
    }

    /// <summary>
    /// Drops all cached phrases and pending audio and restarts the fallback grace timer. Capture
    /// stays requested.
    /// </summary>
    public void ClearSession()
    {
        allowNativeFrames = false;
        expectedVoice = null;
        Interlocked.Exchange(ref lastNativeTick, 0);
        lock (cacheLock)
        {
            phrases.Clear();
        }
        ResetPendingCapture();
        StopFallback();
        permissionWasOpen = false;
        captureStartedAt = Time.realtimeSinceStartup;
        nextFallbackAttempt = captureStartedAt + NativeGraceSeconds;
    }

    /// <summary>
    /// Returns a copy of a random cached phrase for the actor, so callers never share the cached
    /// buffer.
    /// </summary>
    public bool TryGetPhrase(int actorNumber, out VoicePhrase phrase)
    {
        lock (cacheLock)
        {
            if (phrases.TryGetValue(actorNumber, out List<VoicePhrase> actorPhrases) && actorPhrases.Count != 0)
            {
                phrase = CopyPhrase(actorPhrases[random.Next(actorPhrases.Count)]);
                return true;
            }
        }
        phrase = null;
        return false;
    }

    /// <summary>
    /// Accepts a phrase only after the caller has authenticated the Photon actor.
    /// </summary>
    public bool AcceptRemotePhrase(int authenticatedActor, VoicePhrase phrase)
    {
        // The phrase must claim the same actor the caller authenticated, so one actor cannot fill
        // another's cache.
        if (!IsValidPhrase(phrase) || authenticatedActor < 0 || phrase.ActorNumber != authenticatedActor)
        {
            return false;
        }
        VoicePhrase normalized = NormalizePhrase(phrase);
        return CachePhrase(normalized);
    }

    /// <summary>
    /// Rejects a phrase with an out-of-range format, an Id that is empty, longer than 64 characters
    /// or not ASCII letters, digits, '-' or '_', or a length outside half a second to four seconds.
    /// </summary>
    static bool IsValidPhrase(VoicePhrase phrase)
    {
        if (phrase == null || phrase.ActorNumber < 0 || phrase.SampleRate < MinSampleRate ||
            phrase.SampleRate > MaxSampleRate || phrase.Channels is < 1 or > 2 ||
            phrase.Samples == null || string.IsNullOrEmpty(phrase.Id) || phrase.Id.Length > 64)
        {
            return false;
        }
        for (int i = 0; i < phrase.Id.Length; i++)
        {
            char character = phrase.Id[i];
            if ((character < 'a' || character > 'z') && (character < 'A' || character > 'Z') &&
                (character < '0' || character > '9') && character != '-' && character != '_')
            {
                return false;
            }
        }
        // Example: 16 kHz stereo gives 32000 samples per second, so Samples.Length must be even
        // and between 16000 and 128000.
        int samples = phrase.Samples.Length;
        int samplesPerSecond = phrase.SampleRate * phrase.Channels;
        return samples % phrase.Channels == 0 && samples >= samplesPerSecond / 2 &&
               samples <= samplesPerSecond * 4;
    }

    /// <summary>
    /// Resamples to OutputRate mono by averaging each output frame's source window across all
    /// channels; returns the input unchanged when it is already 16 kHz mono.
    /// </summary>
    static VoicePhrase NormalizePhrase(VoicePhrase phrase)
    {
        if (phrase.SampleRate == OutputRate && phrase.Channels == 1)
        {
            return phrase;
        }

        int sourceFrames = phrase.Samples.Length / phrase.Channels;
        // Example: 2 s of 48 kHz stereo is 96000 frames, giving 96000 * 16000 / 48000 = 32000
        // output frames. Output frame 0 averages source frames 0 to 2, which is six samples.
        int outputFrames = (int)((long)sourceFrames * OutputRate / phrase.SampleRate);
        var output = new short[outputFrames];
        for (int outputFrame = 0; outputFrame < outputFrames; outputFrame++)
        {
            int start = Math.Min(sourceFrames - 1, (int)((long)outputFrame * phrase.SampleRate / OutputRate));
            // When upsampling the window can be empty; forcing end past start repeats the nearest
            // source frame. At 8 kHz each source frame feeds two output frames.
            int end = Math.Min(sourceFrames, Math.Max(start + 1,
                (int)((long)(outputFrame + 1) * phrase.SampleRate / OutputRate)));
            long sum = 0;
            for (int frame = start; frame < end; frame++)
            {
                for (int channel = 0; channel < phrase.Channels; channel++)
                {
                    sum += phrase.Samples[frame * phrase.Channels + channel];
                }
            }
            output[outputFrame] = (short)(sum / ((end - start) * phrase.Channels));
        }
        return new VoicePhrase(phrase.Id, phrase.ActorNumber, OutputRate, 1, output);
    }

    /// <summary>
    /// Stores a copy, evicting the actor's oldest phrase when full. Returns false for a duplicate
    /// Id or for a new actor when 64 actors are already cached.
    /// </summary>
    bool CachePhrase(VoicePhrase phrase)
    {
        lock (cacheLock)
        {
            if (!phrases.TryGetValue(phrase.ActorNumber, out List<VoicePhrase> actorPhrases))
            {
                if (phrases.Count >= MaxActors)
                {
                    return false;
                }
                actorPhrases = new List<VoicePhrase>(ClipsPerActor);
                phrases.Add(phrase.ActorNumber, actorPhrases);
            }

            for (int i = 0; i < actorPhrases.Count; i++)
            {
                if (actorPhrases[i].Id == phrase.Id)
                {
                    return false;
                }
            }
            if (actorPhrases.Count >= ClipsPerActor)
            {
                actorPhrases.RemoveAt(0);
            }
            actorPhrases.Add(CopyPhrase(phrase));
            return true;
        }
    }

    /// <summary>
    /// The VoicePhrase constructor clones Samples, so this is a deep copy.
    /// </summary>
    static VoicePhrase CopyPhrase(VoicePhrase phrase)
    {
        return new VoicePhrase(phrase.Id, phrase.ActorNumber, phrase.SampleRate,
            phrase.Channels, phrase.Samples);
    }

    /// <summary>
    /// Runs only after StartCapture. It decides each frame whether capture is allowed and which
    /// source feeds it, then drains queued frames into segments.
    /// </summary>
    void Update()
    {
        if (!requested)
        {
            return;
        }

        // Compared by reference; leaving, joining or switching rooms clears all cached phrases.
        object currentRoom = PhotonNetwork.CurrentRoom;
        if (observedSession && currentRoom != observedRoom)
        {
            ClearSession();
        }
        observedSession = true;
        observedRoom = currentRoom;

        bool inRoom = GameManager.instance && GameManager.Multiplayer() && PhotonNetwork.InRoom;
        // Outside a multiplayer room the actor is 0, and any change of actor clears the session so
        // phrases are never attributed to the wrong player.
        int actor = !inRoom || PhotonNetwork.LocalPlayer == null ? 0 :
            Math.Max(0, PhotonNetwork.LocalPlayer.ActorNumber);
        if (actor != localActor)
        {
            ClearSession();
            localActor = actor;
        }

        try
        {
            if (!CanRecord(out string device, out bool pushToTalkReleased))
            {
                allowNativeFrames = false;
                // On the Update where permission closes, a push-to-talk release flushes what was
                // already queued into a final phrase. Mute or any other reason discards it.
                if (permissionWasOpen)
                {
                    if (pushToTalkReleased)
                    {
                        DrainFrames();
                        FinishSegment();
                    }
                    ResetPendingCapture();
                    StopFallback();
                }
                permissionWasOpen = false;
                return;
            }

            // Audio left over from before permission reopened must not join the new segment.
            if (!permissionWasOpen)
            {
                ResetPendingCapture();
            }
            if (lastAllowedDevice != device)
            {
                ResetPendingCapture();
                StopFallback();
                lastAllowedDevice = device;
            }
            permissionWasOpen = true;
            recorder = PlayerVoiceChat.instance == null ?
                null : PlayerVoiceChat.instance.GetComponent<Recorder>();
            // With a recorder, only frames from its own voice are accepted, and only while it
            // records and transmits. Without a recorder, expectedVoice is null and any
            // transmitting voice is accepted.
            expectedVoice = recorder == null ? null : RecorderVoiceField?.GetValue(recorder) as LocalVoice;
            allowNativeFrames = recorder == null || (recorder.RecordingEnabled && recorder.TransmitEnabled);

            // The fallback is chosen only when no native frame arrived in the last 2 s, the game
            // voice cannot capture, and the player is not in a room or is alone in it.
            bool nativeFresh = NativeFrameAge() < NativeGraceSeconds;
            bool nativeCanCapture = expectedVoice != null && expectedVoice.Info.SamplingRate > 0 &&
                recorder != null && recorder.RecordingEnabled;
            bool shouldUseFallback = !nativeFresh && !nativeCanCapture &&
                (!inRoom || PhotonNetwork.CurrentRoom == null ||
                 PhotonNetwork.CurrentRoom.PlayerCount <= 1);
            if (nativeFresh || nativeCanCapture || !shouldUseFallback)
            {
                // Native capture takes over, so a running fallback microphone is stopped and its
                // partial audio dropped.
                if (microphoneClip != null)
                {
                    StopFallback();
                    ResetPendingCapture();
                }
            }
            else if (Time.realtimeSinceStartup >= nextFallbackAttempt)
            {
                // nextFallbackAttempt spaces out start attempts; after a successful start it
                // equals the start time, so polling runs on every Update.
                UpdateFallback(device);
            }

            DrainFrames();
        }
        catch (Exception exception)
        {
            // Any failure closes the native path and stops the fallback; the warning is limited to
            // one every 30 seconds.
            allowNativeFrames = false;
            ResetPendingCapture();
            StopFallback();
            if (Time.realtimeSinceStartup >= nextFaultLog)
            {
                nextFaultLog = Time.realtimeSinceStartup + 30f;
                Debug.LogWarning($"[FalseFriend] Voice capture unavailable: {exception.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Mirrors the game's own transmit rules: paused or unfocused, muted, push-to-talk not held,
    /// transmit disabled, mute override active, no microphone permission, or a selected device no
    /// longer listed all deny capture.
    /// </summary>
    bool CanRecord(out string device, out bool pushToTalkReleased)
    {
        device = null;
        pushToTalkReleased = false;
        if (applicationPaused || !Application.isFocused || PlayerAvatar.instance == null ||
            DataDirector.instance == null || SessionManager.instance == null ||
            MutedField == null || DeviceField == null)
        {
            return false;
        }

        if ((bool)MutedField.GetValue(DataDirector.instance) ||
            DataDirector.instance.SettingValueFetch(DataDirector.Setting.PlayerList) <= 0)
        {
            return false;
        }

        if (DataDirector.instance.SettingValueFetch(DataDirector.Setting.PushToTalk) == 1 &&
            !SemiFunc.InputHold(InputKey.TalkOnPTT))
        {
            // Reported separately so Update can keep the phrase the player just spoke before
            // releasing the key.
            pushToTalkReleased = true;
            return false;
        }

        if (PlayerVoiceChat.instance != null)
        {
            Recorder gameRecorder = PlayerVoiceChat.instance.GetComponent<Recorder>();
            if (gameRecorder != null && !gameRecorder.TransmitEnabled)
            {
                return false;
            }

            if (OverrideMuteField != null && (float)OverrideMuteField.GetValue(PlayerVoiceChat.instance) > 0f)
            {
                return false;
            }
        }

        device = DeviceField.GetValue(SessionManager.instance) as string;
        if (string.IsNullOrEmpty(device) || !Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            return false;
        }

        foreach (string candidate in Microphone.devices)
        {
            if (candidate == device)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Seconds since the last native frame, or double.MaxValue when none was seen, which keeps the
    /// fallback eligible.
    /// </summary>
    static double NativeFrameAge()
    {
        VoiceCaptureService current = Volatile.Read(ref instance);
        if (current == null)
        {
            return double.MaxValue;
        }
        long tick = Interlocked.Read(ref current.lastNativeTick);
        return tick == 0 ? double.MaxValue :
            (double)(System.Diagnostics.Stopwatch.GetTimestamp() - tick) /
            System.Diagnostics.Stopwatch.Frequency;
    }

    /// <summary>
    /// Runs on whatever thread pushes voice data. It filters frames and only enqueues copies; all
    /// segment work stays on the main thread.
    /// </summary>
    internal static void ReceiveNativeFrame(LocalVoiceFramed<short> voice, short[] pcm)
    {
        VoiceCaptureService current = Volatile.Read(ref instance);
        if (current == null)
        {
            return;
        }
        // Read before the checks, so a ResetPendingCapture that lands between them makes Enqueue
        // reject this frame.
        int generation = Volatile.Read(ref current.generation);
        if (!current.requested || !current.allowNativeFrames || voice == null || !voice.TransmitEnabled)
        {
            return;
        }
        LocalVoice expected = current.expectedVoice;
        if (expected != null && expected != voice)
        {
            return;
        }

        VoiceInfo info = voice.Info;
        if (info.SamplingRate < MinSampleRate || info.SamplingRate > MaxSampleRate ||
            info.Channels is not (1 or 2))
        {
            return;
        }
        // Marks native audio as fresh even if Enqueue later drops the frame.
        Interlocked.Exchange(ref current.lastNativeTick, System.Diagnostics.Stopwatch.GetTimestamp());
        current.Enqueue(pcm, info.SamplingRate, info.Channels, generation, true);
    }

    /// <summary>
    /// frameGeneration -1 means the caller is on the main thread (the fallback), so the current
    /// generation is used.
    /// </summary>
    void Enqueue(short[] pcm, int rate, int channels, int frameGeneration = -1, bool native = false)
    {
        if (rate < MinSampleRate || rate > MaxSampleRate || channels is < 1 or > 2 || pcm == null ||
            pcm.Length == 0 || pcm.Length > MaxFrameSamples || pcm.Length % channels != 0)
        {
            return;
        }
        if (frameGeneration < 0)
        {
            frameGeneration = Volatile.Read(ref generation);
        }
        // Copied outside the lock, so the caller's buffer can be reused after this returns.
        var clone = (short[])pcm.Clone();
        lock (queueLock)
        {
            // Rechecked under the lock because a reset or StopCapture may have happened since the
            // caller's checks.
            if (frameGeneration != generation || !requested || (native && !allowNativeFrames))
            {
                return;
            }
            // Drops the oldest frames until the new one fits; pcm.Length is at most 48000, well
            // under the sample cap, so the loop always leaves room.
            while (frames.Count >= MaxQueuedFrames || queuedSamples + clone.Length > MaxQueuedSamples)
            {
                if (frames.Count == 0)
                {
                    break;
                }
                queuedSamples -= frames.Dequeue().Samples.Length;
                queueDiscontinuity = true;
            }
            frames.Enqueue(new CaptureFrame
            {
                Samples = clone,
                Rate = rate,
                Channels = channels,
                Generation = frameGeneration
            });
            queuedSamples += clone.Length;
        }
    }

    /// <summary>
    /// Processes at most 100 frames per Update so one call is bounded; the rest wait for the next
    /// Update.
    /// </summary>
    void DrainFrames()
    {
        for (int count = 0; count < MaxQueuedFrames; count++)
        {
            CaptureFrame frame;
            bool discontinuity;
            lock (queueLock)
            {
                if (frames.Count == 0)
                {
                    break;
                }
                frame = frames.Dequeue();
                queuedSamples -= frame.Samples.Length;
                discontinuity = queueDiscontinuity;
                queueDiscontinuity = false;
            }
            if (discontinuity)
            {
                ResetSegment();
            }
            // Frames queued before a reset can still be dequeued here, so the generation is
            // checked again.
            if (frame.Generation != Volatile.Read(ref generation))
            {
                continue;
            }
            ProcessFrame(frame);
        }
    }

    /// <summary>
    /// Downmixes to mono, marks the frame as speech or silence by RMS energy, extends the current
    /// segment, and then pushes the frame into the pre-roll ring.
    /// </summary>
    void ProcessFrame(CaptureFrame frame)
    {
        if (segmentRate != frame.Rate)
        {
            ResetSegment();
            segmentRate = frame.Rate;
            // A new rate restarts the segment and sizes the pre-roll to 120 ms, for example 48000
            // * 12 / 100 = 5760 samples.
            preRoll = new short[Math.Max(1, frame.Rate * 12 / 100)];
        }

        short[] mono = new short[frame.Samples.Length / frame.Channels];
        double energy = 0;
        for (int index = 0; index < mono.Length; index++)
        {
            int mixed = frame.Samples[index * frame.Channels];
            if (frame.Channels == 2)
            {
                mixed += frame.Samples[index * frame.Channels + 1];
            }
            // Stereo is averaged as (left + right) / 2, with the sum held in an int so it cannot
            // overflow a short.
            mono[index] = (short)(mixed / frame.Channels);
            double normalized = mono[index] / 32768.0;
            energy += normalized * normalized;
        }
        bool voiceFrame = mono.Length != 0 && Math.Sqrt(energy / mono.Length) >= EnergyThreshold;

        if (!speaking && voiceFrame)
        {
            speaking = true;
            // Index of the oldest buffered sample. Example: length 1920, position 100, count 1920
            // gives a start of 100, so samples are appended oldest first.
            int start = (preRollPosition - preRollCount + preRoll.Length) % preRoll.Length;
            for (int index = 0; index < preRollCount; index++)
            {
                segment.Add(preRoll[(start + index) % preRoll.Length]);
            }
        }

        if (speaking)
        {
            // Caps a segment at four seconds; audio past the cap is not added.
            int space = segmentRate * 4 - segment.Count;
            int copy = Math.Min(space, mono.Length);
            for (int index = 0; index < copy; index++)
            {
                segment.Add(mono[index]);
            }
            if (voiceFrame)
            {
                trailingSilence = 0;
                speechSamples += copy;
            }
            else
            {
                trailingSilence += copy;
            }
            // Ends the phrase at the four-second cap or after 350 ms of trailing silence, which is
            // 5600 samples at 16 kHz.
            if (segment.Count >= segmentRate * 4 ||
                trailingSilence >= segmentRate * 35 / 100)
            {
                FinishSegment();
            }
        }

        // The pre-roll is filled after segment handling, so it holds the audio that precedes the
        // next frame, including the tail of a phrase that just finished.
        for (int index = 0; index < mono.Length; index++)
        {
            preRoll[preRollPosition] = mono[index];
            preRollPosition = (preRollPosition + 1) % preRoll.Length;
            if (preRollCount < preRoll.Length)
            {
                preRollCount++;
            }
        }
    }

    /// <summary>
    /// Keeps the segment only if, after trimming, it is at least half a second long and at least
    /// 0.2 s of it was voiced. It is then normalized, cached under the local actor, and announced.
    /// </summary>
    void FinishSegment()
    {
        // Trims trailing silence to 150 ms. Example at 16 kHz: 5600 silent samples minus the 2400
        // kept removes 3200 samples.
        int end = segment.Count - Math.Max(0, trailingSilence - segmentRate * 15 / 100);
        // segmentRate is 0 when no frame was processed since the last reset, as on a push-to-talk
        // release with nothing queued.
        if (segmentRate > 0 && end >= segmentRate / 2 && speechSamples >= segmentRate / 5)
        {
            var clip = new short[end];
            segment.CopyTo(0, clip, 0, end);
            VoicePhrase phrase = NormalizePhrase(
                new VoicePhrase(Guid.NewGuid().ToString("N"), localActor, segmentRate, 1, clip));
            if (CachePhrase(phrase))
            {
                Debug.Log($"[FalseFriend] Voice phrase captured for actor {localActor} " +
                    $"({phrase.Samples.Length / (float)OutputRate:F1}s, memory only).");
                Action<VoicePhrase> captured = LocalPhraseCaptured;
                if (captured != null)
                {
                    // Each handler gets its own copy and its own try block, so one that throws or
                    // changes samples does not affect the others.
                    foreach (Action<VoicePhrase> consumer in captured.GetInvocationList())
                    {
                        try
                        {
                            consumer(CopyPhrase(phrase));
                        }
                        catch (Exception exception)
                        {
                            Debug.LogWarning(
                                $"[FalseFriend] Voice phrase consumer failed: {exception.GetType().Name}");
                        }
                    }
                }
            }
        }
        segment.Clear();
        speaking = false;
        trailingSilence = 0;
        speechSamples = 0;
        // Clearing the pre-roll count keeps the finished phrase's audio from being prepended to
        // the next one. The buffer and rate are kept.
        preRollCount = 0;
    }

    /// <summary>
    /// Unlike FinishSegment, this also forgets the rate and the pre-roll buffer, so the next
    /// ProcessFrame reallocates them.
    /// </summary>
    void ResetSegment()
    {
        segment.Clear();
        speaking = false;
        trailingSilence = 0;
        speechSamples = 0;
        segmentRate = 0;
        preRollCount = 0;
        preRollPosition = 0;
        preRoll = Array.Empty<short>();
    }

    void ResetPendingCapture()
    {
        // Incremented before the queue is cleared, so a native frame racing in with the old
        // generation is refused under the lock.
        Interlocked.Increment(ref generation);
        lock (queueLock)
        {
            frames.Clear();
            queuedSamples = 0;
            queueDiscontinuity = false;
        }
        ResetSegment();
    }

    /// <summary>
    /// Starts the selected device on a looping two-second clip, then on later calls copies the
    /// samples recorded since the last poll into the queue.
    /// </summary>
    void UpdateFallback(string device)
    {
        float now = Time.realtimeSinceStartup;
        if (microphoneClip != null && microphoneDevice != device)
        {
            StopFallback();
            ResetPendingCapture();
        }

        if (microphoneClip == null)
        {
            // Retry spacing if the start below fails or the device is busy.
            nextFallbackAttempt = now + 5f;
            // A device that is already recording is left alone.
            if (Microphone.IsRecording(device))
            {
                return;
            }
            // A cap of 0 means no limit, so the request stays at 16 kHz unless the device's range
            // excludes it.
            Microphone.GetDeviceCaps(device, out int minRate, out int maxRate);
            int rate = OutputRate;
            if (minRate > 0)
            {
                rate = Math.Max(rate, minRate);
            }
            if (maxRate > 0)
            {
                rate = Math.Min(rate, maxRate);
            }
            if (rate < MinSampleRate || rate > MaxSampleRate)
            {
                return;
            }
            microphoneClip = Microphone.Start(device, true, 2, rate);
            if (microphoneClip == null)
            {
                return;
            }
            microphoneDevice = device;
            microphonePosition = 0;
            lastMicrophonePoll = now;
            nextFallbackAttempt = now;
            Debug.Log("[FalseFriend] Using the selected game microphone for solo voice capture; " +
                      "mute and push-to-talk remain active.");
            return;
        }

        // If recording stopped underneath, the clip is dropped and a restart is tried after five
        // seconds.
        if (!Microphone.IsRecording(microphoneDevice))
        {
            StopFallback();
            ResetPendingCapture();
            nextFallbackAttempt = now + 5f;
            return;
        }

        int position = Microphone.GetPosition(microphoneDevice);
        if (position < 0 || position >= microphoneClip.samples)
        {
            return;
        }
        // Frames written since the last read, modulo the ring length. Example: 32000-sample clip,
        // last read at 31000, position 500 gives 1500 frames.
        int available = (position - microphonePosition + microphoneClip.samples) % microphoneClip.samples;
        // After more than 1.5 s between polls the two-second ring may have been overwritten, so
        // reading skips to the current position and the partial segment is dropped.
        if (now - lastMicrophonePoll > 1.5f)
        {
            microphonePosition = position;
            lastMicrophonePoll = now;
            ResetPendingCapture();
            return;
        }
        lastMicrophonePoll = now;
        if (available == 0)
        {
            return;
        }

        var floats = new float[available * microphoneClip.channels];
        if (!microphoneClip.GetData(floats, microphonePosition))
        {
            return;
        }
        microphonePosition = position;
        short[] pcm = new short[floats.Length];
        for (int i = 0; i < pcm.Length; i++)
        {
            // Clamped to [-1, 1] before scaling by 32767, so out-of-range floats cannot wrap when
            // cast to short.
            pcm[i] = (short)Math.Round(Math.Max(-1d, Math.Min(1d, floats[i])) * short.MaxValue);
        }
        Enqueue(pcm, microphoneClip.frequency, microphoneClip.channels);
    }

    /// <summary>
    /// Releases the fallback clip. Microphone.End is skipped when the game's recorder is itself
    /// recording the same Unity device, so the game keeps its input.
    /// </summary>
    void StopFallback()
    {
        if (microphoneClip == null)
        {
            return;
        }
        try
        {
            LocalVoice gameVoice = recorder == null ? null : RecorderVoiceField?.GetValue(recorder) as LocalVoice;
            bool gameOwnsDevice = recorder != null && recorder.RecordingEnabled &&
                recorder.MicrophoneType == Recorder.MicType.Unity && gameVoice != null &&
                gameVoice.Info.SamplingRate > 0 && (recorder.MicrophoneDevice.IDString == microphoneDevice ||
                string.IsNullOrEmpty(recorder.MicrophoneDevice.IDString));
            if (!gameOwnsDevice)
            {
                Microphone.End(microphoneDevice);
            }
        }
        catch (Exception)
        {
        }
        // Runs even if the ownership check throws, so the clip is always released here.
        Destroy(microphoneClip);
        microphoneClip = null;
        microphoneDevice = null;
        microphonePosition = 0;
    }

    /// <summary>
    /// Pausing closes capture at once. Resuming only clears the flag, and the next Update reopens
    /// capture through the permissionWasOpen path.
    /// </summary>
    void OnApplicationPause(bool paused)
    {
        applicationPaused = paused;
        if (!paused)
        {
            return;
        }
        allowNativeFrames = false;
        ResetPendingCapture();
        StopFallback();
        permissionWasOpen = false;
    }

    void OnDisable()
    {
        StopCapture();
    }

    /// <summary>
    /// Besides stopping, drops all cached phrases and releases the singleton slot if this was the
    /// live instance.
    /// </summary>
    void OnDestroy()
    {
        StopCapture();
        lock (cacheLock)
        {
            phrases.Clear();
        }
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>
/// Runs before the game's PushDataAsync and passes each outgoing PCM buffer to ReceiveNativeFrame.
/// It leaves the buffer and the call itself untouched.
/// </summary>
[HarmonyPatch(typeof(LocalVoiceFramed<short>), "PushDataAsync")]
static class LocalVoiceCapturePatch
{
    [HarmonyPrefix]
    static void Prefix(LocalVoiceFramed<short> __instance, short[] buf)
    {
        try
        {
            VoiceCaptureService.ReceiveNativeFrame(__instance, buf);
        }
        catch (Exception)
        {
            // Capture failures must never interrupt the game's native frame pump.
        }
    }
}

/// <summary>In-memory transmitted phrase candidate.</summary>
public sealed class VoicePhrase
{
    public string Id { get; }
    public int ActorNumber { get; }
    public int SampleRate { get; }
    public int Channels { get; }
    public short[] Samples { get; }

    public VoicePhrase(string id, int actorNumber, int sampleRate, int channels, short[] samples)
    {
        Id = id;
        ActorNumber = actorNumber;
        SampleRate = sampleRate;
        Channels = channels;
        // The array is cloned, so each instance owns its buffer; null becomes an empty array.
        Samples = samples == null ? Array.Empty<short>() : (short[])samples.Clone();
    }
}

/// <summary>
/// Persistent per-actor shuffled rotation over the available phrases, so each clip is
/// used once per cycle and the same clip is not repeated back to back.
/// </summary>
internal sealed class VoiceClipRotation
{
    /// <summary>
    /// Per-actor rotation state. Pending holds ids still to play this cycle and is taken from the
    /// end, Used holds ids already played this cycle, and Last is the previous pick.
    /// </summary>
    sealed class ActorBag
    {
        internal readonly System.Random Random;
        internal string Last;
        internal readonly List<string> Pending = new();
        internal readonly HashSet<string> Used = new(StringComparer.Ordinal);

        internal ActorBag(int seed)
        {
            Random = new System.Random(seed);
        }
    }

    readonly int seed;
    readonly Dictionary<int, ActorBag> actors = new();

    internal VoiceClipRotation(int seed)
    {
        this.seed = seed;
    }

    /// <summary>
    /// Returns the next phrase for the actor from the current set, or null and forgets the actor's
    /// state when none qualify. The bag adapts to phrases that appear or disappear between calls.
    /// </summary>
    internal VoicePhrase Choose(int actor, IEnumerable<VoicePhrase> available)
    {
        // Only the actor's own phrases with a non-blank Id count; for a repeated Id the first one
        // wins.
        var current = new Dictionary<string, VoicePhrase>(StringComparer.Ordinal);
        if (available != null)
        {
            foreach (VoicePhrase phrase in available)
            {
                if (phrase != null && phrase.ActorNumber == actor &&
                    !string.IsNullOrWhiteSpace(phrase.Id) && !current.ContainsKey(phrase.Id))
                {
                    current.Add(phrase.Id, phrase);
                }
            }
        }
        if (current.Count == 0)
        {
            actors.Remove(actor);
            return null;
        }

        if (!actors.TryGetValue(actor, out ActorBag bag))
        {
            // Mixes the actor number into the shared seed, so each actor gets its own random
            // sequence, and the same seed and actor give the same sequence.
            int actorSeed = seed ^ (actor * unchecked((int)0x9E3779B9));
            actors.Add(actor, bag = new ActorBag(actorSeed));
        }

        // Ids that left the cache are pruned from the cycle and from the last-pick memory.
        bag.Pending.RemoveAll(id => !current.ContainsKey(id));
        bag.Used.RemoveWhere(id => !current.ContainsKey(id));
        if (bag.Last != null && !current.ContainsKey(bag.Last))
        {
            bag.Last = null;
        }

        var orderedIds = new List<string>(current.Keys);
        orderedIds.Sort(StringComparer.Ordinal);
        // New ids are inserted at random positions in the current cycle; sorting first makes the
        // result independent of the input order.
        foreach (string id in orderedIds)
        {
            if (!bag.Used.Contains(id) && !bag.Pending.Contains(id))
            {
                bag.Pending.Insert(bag.Random.Next(bag.Pending.Count + 1), id);
            }
        }

        // Cycle finished: every current id is reshuffled with a Fisher-Yates pass and Used starts
        // over.
        if (bag.Pending.Count == 0)
        {
            bag.Used.Clear();
            bag.Pending.AddRange(orderedIds);
            for (int i = bag.Pending.Count - 1; i > 0; i--)
            {
                int swap = bag.Random.Next(i + 1);
                string value = bag.Pending[i];
                bag.Pending[i] = bag.Pending[swap];
                bag.Pending[swap] = value;
            }
        }

        // Example: the last pick was B and a new cycle ends in B, so B is swapped with a random
        // earlier slot. With a single phrase the index is 0 and that phrase is returned every
        // time.
        int index = bag.Pending.Count - 1;
        // An eight-clip bag can otherwise replay across its own boundary at cache size
        // eight. Only swap when another pending clip remains available.
        if (index > 0 && bag.Pending[index] == bag.Last)
        {
            int swap = bag.Random.Next(index);
            string value = bag.Pending[index];
            bag.Pending[index] = bag.Pending[swap];
            bag.Pending[swap] = value;
        }

        string chosen = bag.Pending[index];
        bag.Pending.RemoveAt(index);
        bag.Used.Add(chosen);
        bag.Last = chosen;
        return current[chosen];
    }

    /// <summary>
    /// Forgets every actor's cycle; the next Choose for an actor starts a fresh bag from the seed.
    /// </summary>
    internal void Clear()
    {
        actors.Clear();
    }
}
