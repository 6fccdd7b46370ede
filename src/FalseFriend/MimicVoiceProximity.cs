/*
 * A Unity component on an AudioSource that plays a voice as if it came from a donor player's
 * position. Configure finds or adds the component, then ReadProfile copies distance range, rolloff
 * curve, mixer group and occlusion settings from the donor's voice component, or else from the
 * "Voice" resource prefab. Private fields are read through reflection. Each LateUpdate, at
 * execution order 10000, mutes the source and its reverbs unless an expedition is running and the
 * listener is within maxDistance. Every 0.1 s of unscaled time it also re-finds the donor,
 * re-reads the profile if the voice component changed, and pushes the volume into the low-pass
 * filter. OnDisable mutes everything.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace FalseFriend
{
    [DefaultExecutionOrder(10000)]
    public sealed class MimicVoiceProximity : MonoBehaviour
    {
        /// <summary>
        /// Matches both public and non-public instance fields.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// GetField yields null when a field is absent; ReadFloat then returns its fallback, and
        /// ?.SetValue skips the write.
        /// </summary>
        private static readonly FieldInfo GainField = typeof(PlayerVoiceChat).GetField("voiceGain", Fields);
        private static readonly FieldInfo MicrophoneField = typeof(PlayerVoiceChat).GetField("microphoneVolumeMultiplier", Fields);
        private static readonly FieldInfo VolumeField = typeof(AudioLowPassLogic).GetField("Volume", Fields);
        private static readonly FieldInfo FalloffField = typeof(AudioLowPassLogic).GetField("Falloff", Fields);
        private static readonly FieldInfo FetchField = typeof(AudioLowPassLogic).GetField("Fetch", Fields);
        private static readonly FieldInfo VolumeFetchedField = typeof(AudioLowPassLogic).GetField("volumeFetched", Fields);
        private static readonly FieldInfo OccludedVolumeField = typeof(AudioLowPassLogic).GetField("VolumeMultiplier", Fields);
        private static readonly FieldInfo OccludedRangeField = typeof(AudioLowPassLogic).GetField("FalloffMultiplier", Fields);
        private AudioSource source;
        private PlayerAvatar donor;
        private AudioLowPassLogic lowPass;
        private AudioReverbFilter[] reverbs;
        /// <summary>
        /// This array runs parallel to reverbs and holds each filter's own enabled state, separate
        /// from the range gate.
        /// </summary>
        private bool[] reverbEnabled;
        private PlayerVoiceChat nativeVoice;
        /// <summary>
        /// This is the voice component the current profile was read from, and LateUpdate compares
        /// against it.
        /// </summary>
        private PlayerVoiceChat configuredNativeVoice;
        private AudioMixerGroup worldMixer;
        private int donorActor;
        private bool robot;
        /// <summary>
        /// lastVolume -1 guarantees the first WriteNativeVolume writes a value, and nextSettings is
        /// the unscaled time of the next refresh.
        /// </summary>
        private float volumeScale = 1f, nextSettings, lastVolume = -1f;
        private bool initialized;

        /// <summary>
        /// Returns null without an AudioSource or when the source belongs to the donor's voice.
        /// Calling it again on the same source reuses the existing component.
        /// </summary>
        internal static MimicVoiceProximity Configure(AudioSource audio, PlayerAvatar sourcePlayer,
            bool textToSpeech = false, float volumeScale = 1f)
        {
            if (!audio) return null;
            // Never attach to the donor's own voice or text-to-speech source.
            PlayerVoiceChat donorVoice = GameBridge.Voice(sourcePlayer);
            if (donorVoice && (audio == donorVoice.GetComponent<AudioSource>() ||
                audio == donorVoice.ttsAudioSource)) return null;
            MimicVoiceProximity proximity = audio.GetComponent<MimicVoiceProximity>();
            if (!proximity) proximity = audio.gameObject.AddComponent<MimicVoiceProximity>();
            proximity.source = audio; proximity.donor = sourcePlayer;
            proximity.donorActor = GameBridge.Actor(sourcePlayer); proximity.robot = textToSpeech;
            // For example, 3 is clamped to 2, and NaN or infinity becomes 1.
            proximity.volumeScale = Finite(volumeScale) ? Mathf.Clamp(volumeScale, 0f, 2f) : 1f;
            proximity.nativeVoice = donorVoice;
            proximity.ReadProfile();
            // Remember each reverb's own enabled state, keeping the state an
            // earlier call recorded for the same filter.
            AudioReverbFilter[] previousReverbs = proximity.reverbs;
            bool[] previousEnabled = proximity.reverbEnabled;
            proximity.reverbs = audio.GetComponents<AudioReverbFilter>();
            proximity.reverbEnabled = new bool[proximity.reverbs.Length];
            for (int index = 0; index < proximity.reverbs.Length; ++index)
            {
                proximity.reverbEnabled[index] = proximity.reverbs[index] &&
                    proximity.reverbs[index].enabled;
                if (previousReverbs == null || previousEnabled == null) continue;
                for (int old = 0; old < previousReverbs.Length; ++old)
                {
                    if (proximity.reverbs[index] != previousReverbs[old]) continue;
                    // ApplyRangeGate and OnDisable turn reverbs off, so reading enabled again
                    // would record that forced false state instead of the filter's own.
                    proximity.reverbEnabled[index] = previousEnabled[old]; break;
                }
            }
            proximity.initialized = true;
            proximity.nextSettings = Time.unscaledTime + .1f;
            // The gate is applied immediately so the source isn't audible out of range before the
            // first LateUpdate.
            proximity.ApplyRangeGate();
            return proximity;
        }

        private void ReadProfile()
        {
            PlayerVoiceChat voice = nativeVoice;
            if (!voice)
            {
                // Without a spawned voice component, use the Voice prefab as
                // the level and range profile.
                GameObject prefab = Resources.Load<GameObject>("Voice");
                voice = prefab ? prefab.GetComponent<PlayerVoiceChat>() : null;
            }
            AudioSource profile = null; AudioLowPassLogic profileFilter = null;
            if (voice)
            {
                // Text-to-speech copies its profile from the TTS prefab and its low-pass logic.
                if (robot)
                {
                    profile = voice.TTSprefab ? voice.TTSprefab.GetComponent<AudioSource>() : null;
                    profileFilter = voice.lowPassLogicTTS;
                    if (!profileFilter && profile) profileFilter = profile.GetComponent<AudioLowPassLogic>();
                }
                else
                {
                    profile = voice.GetComponent<AudioSource>(); profileFilter = voice.lowPassLogic;
                }
                worldMixer = robot ? voice.mixerTTSSound : voice.mixerMicrophoneSound;
            }
            // When no voice supplies a mixer, the AudioManager groups are used instead.
            if (!worldMixer && AudioManager.instance)
                worldMixer = robot ? AudioManager.instance.TTSSoundGroup : AudioManager.instance.MicrophoneSoundGroup;
            source.playOnAwake = false; source.spatialBlend = 1f; source.dopplerLevel = 0f;
            source.minDistance = profile ? profile.minDistance : 5f;
            // Range comes from the profile filter's Falloff. If that is missing, non-finite or
            // non-positive, it uses the profile's maxDistance, or 25 without a profile.
            float range = ReadFloat(FalloffField, profileFilter, 0f);
            if (!Finite(range) || range <= 0f) range = profile ? profile.maxDistance : 25f;
            // For example, minDistance 5 and range 3 give maxDistance 5.01, which keeps max above
            // min.
            source.maxDistance = Mathf.Max(source.minDistance + .01f, range);
            source.rolloffMode = profile ? profile.rolloffMode : AudioRolloffMode.Custom;
            AnimationCurve curve = profile ? profile.GetCustomCurve(AudioSourceCurveType.CustomRolloff) : null;
            if (curve != null && curve.length > 0)
            {
                // A new curve is built from the profile's keys and wrap modes.
                AnimationCurve copied = new AnimationCurve(curve.keys) { preWrapMode = curve.preWrapMode,
                    postWrapMode = curve.postWrapMode };
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, copied);
            }
            else
            {
                // Default rolloff when no profile curve is available.
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                    new Keyframe(.2f, 1f, .012074612f, .012074612f), new Keyframe(1f, 0f, 0f, 0f)));
                source.rolloffMode = AudioRolloffMode.Custom;
            }
            // Reverb zones are bypassed, so reverb comes only from filters on this object.
            source.outputAudioMixerGroup = worldMixer; source.reverbZoneMix = 0f;
            source.bypassReverbZones = true;

            lowPass = GetComponent<AudioLowPassLogic>();
            if (!lowPass) lowPass = gameObject.AddComponent<AudioLowPassLogic>();
            lowPass.ForceStart = false; lowPass.AlwaysActive = true;
            lowPass.HasCustomVolume = profileFilter && profileFilter.HasCustomVolume;
            lowPass.CustomVolume = profileFilter ? profileFilter.CustomVolume : .5f;
            lowPass.HasCustomFalloff = profileFilter && profileFilter.HasCustomFalloff;
            lowPass.CustomFalloff = profileFilter ? profileFilter.CustomFalloff : .8f;
            // The occlusion multipliers default to .5 and .8 when the profile can't supply them.
            OccludedVolumeField?.SetValue(lowPass, ReadFloat(OccludedVolumeField, profileFilter, .5f));
            OccludedRangeField?.SetValue(lowPass, ReadFloat(OccludedRangeField, profileFilter, .8f));
            FetchField?.SetValue(lowPass, true); VolumeFetchedField?.SetValue(lowPass, false);
            // Volume is set before Setup is called on the filter.
            lowPass.enabled = true; source.volume = DesiredVolume(); lowPass.Setup();
            // Resetting lastVolume forces the write even if the volume is unchanged.
            lastVolume = -1f; WriteNativeVolume();
            configuredNativeVoice = nativeVoice;
        }

        private void LateUpdate()
        {
            if (!initialized || !source) return;
            if (Time.unscaledTime >= nextSettings)
            {
                nextSettings = Time.unscaledTime + .1f;
                // When the donor reference has been destroyed, it is looked up again by actor
                // number.
                if (!donor && donorActor >= 0) donor = GameBridge.FindActor(donorActor);
                nativeVoice = GameBridge.Voice(donor);
                // The donor's voice component may spawn later; re-read the
                // profile whenever it changes.
                if (nativeVoice != configuredNativeVoice) ReadProfile();
                WriteNativeVolume();
            }
            // The range gate runs every frame, not only on refresh.
            ApplyRangeGate();
        }

        /// <summary>
        /// For example, a remote gain of .5, a microphone multiplier of .8 and volumeScale 1.5 give
        /// .4 × 1.5 = .6. Text-to-speech starts from 1.
        /// </summary>
        private float DesiredVolume()
        {
            float volume = 1f;
            if (!robot)
            {
                // The local player uses the voice gain setting; a remote one
                // uses its voice component's gain.
                bool localVoice = donor && (donor == PlayerAvatar.instance || !GameBridge.Multiplayer);
                // The local player, or any donor outside multiplayer, starts at .5.
                volume = localVoice ? .5f : ReadFloat(GainField, nativeVoice, .5f);
                float microphone = ReadFloat(MicrophoneField, nativeVoice, 1f);
                // The setting is a percentage, so 80 gives .8.
                if (!nativeVoice && localVoice && DataDirector.instance)
                    microphone = DataDirector.instance.SettingValueFetch(DataDirector.Setting.PlayerVoiceGain) * .01f;
                volume *= Mathf.Clamp01(microphone);
            }
            // A non-finite result is silenced rather than passed on.
            if (!Finite(volume)) volume = 0f;
            return Mathf.Clamp01(volume * volumeScale);
        }

        private void WriteNativeVolume()
        {
            float volume = DesiredVolume();
            // The filter is written only when the change exceeds .0001.
            if (Mathf.Abs(lastVolume - volume) > .0001f)
            { VolumeField?.SetValue(lowPass, volume); lastVolume = volume; }
            // Mixer group and full 3D blend are set again on each refresh.
            if (source.outputAudioMixerGroup != worldMixer) source.outputAudioMixerGroup = worldMixer;
            if (source.spatialBlend != 1f) source.spatialBlend = 1f;
        }

        private void ApplyRangeGate()
        {
            if (!source) return;
            // The listener follower is preferred, and the main camera is used as a fallback.
            Transform listener = AudioListenerFollow.instance ? AudioListenerFollow.instance.transform :
                (Camera.main ? Camera.main.transform : null);
            float range = source.maxDistance;
            // Without a listener the delta is zero, but closeEnough is still false.
            Vector3 delta = listener ? listener.position - source.transform.position : Vector3.zero;
            // Audible only during an expedition and within the source's range.
            bool closeEnough = GameBridge.InExpedition && listener && Finite(range) && range > 0f &&
                Finite(delta.x) && Finite(delta.y) && Finite(delta.z) && delta.sqrMagnitude < range * range;
            source.mute = !closeEnough;
            if (reverbs == null) return;
            for (int index = 0; index < reverbs.Length; ++index)
                if (reverbs[index]) reverbs[index].enabled = closeEnough && reverbEnabled[index];
        }

        private void OnDisable()
        {
            if (source) source.mute = true;
            if (reverbs == null) return;
            foreach (AudioReverbFilter reverb in reverbs)
                if (reverb) reverb.enabled = false;
        }

        /// <summary>
        /// Returns the fallback for a null field, a null target or a non-float value.
        /// </summary>
        private static float ReadFloat(FieldInfo field, object target, float fallback)
        { return field != null && target != null && field.GetValue(target) is float value ? value : fallback; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
