// Stand-in for R.E.P.O. (game assembly): voice chat, the robot (TTS) voice, audio filters and sounds.
using UnityEngine;
using UnityEngine.Audio;

public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public GameObject TTSprefab;
    public AudioSource ttsAudioSource;
    public AudioLowPassLogic lowPassLogic;
    public AudioLowPassLogic lowPassLogicTTS;
    public AudioMixerGroup mixerMicrophoneSound;
    public AudioMixerGroup mixerTTSSound;
    private float voiceGain = 0.5f;
    private float microphoneVolumeMultiplier = 1f;
    private float overrideMuteTimer;
}

public partial class TTSVoice : MonoBehaviour
{
    public const float SecondsPerCharacter = 0.07f;
    public AudioSource audioSource;

    public void TTSSpeakNow(string text, bool crouch)
    {
        if (!audioSource) audioSource = GetComponent<AudioSource>();
        if (!audioSource || string.IsNullOrEmpty(text)) return;
        const int rate = 16000;
        // Plays a 180 Hz tone lasting 0.07 s per character (10 characters give 0.7 s) in place of
        // the game's synthesized speech.
        int length = Mathf.Max(1, Mathf.RoundToInt(text.Length * SecondsPerCharacter * rate));
        float[] data = new float[length];
        for (int i = 0; i < length; i++) data[i] = 0.3f * Mathf.Sin(i * 2f * Mathf.PI * 180f / rate);
        AudioClip clip = AudioClip.Create("TTS: " + text, length, 1, rate, false);
        clip.SetData(data, 0);
        audioSource.Stop();
        audioSource.clip = clip;
        audioSource.Play();
        Debug.Log("TTS voice says: " + text);
    }

    public void StopAndClearVoice()
    {
        if (audioSource) audioSource.Stop();
    }
}

public partial class AudioLowPassLogic : MonoBehaviour
{
    public bool ForceStart;
    public bool AlwaysActive;
    public bool HasCustomVolume;
    public float CustomVolume = 0.5f;
    public bool HasCustomFalloff;
    public float CustomFalloff = 0.8f;
    private AudioSource audioSource;
    private float Volume = 1f;
    private float Falloff = 20f;
    private bool Fetch = true;
    private bool volumeFetched;
    private float VolumeMultiplier = 0.5f;
    private float FalloffMultiplier = 0.8f;

    public void Setup()
    {
        audioSource = GetComponent<AudioSource>();
        if (!audioSource || !Fetch || volumeFetched) return;
        Volume = audioSource.volume;
        Falloff = audioSource.maxDistance;
        volumeFetched = true;
    }

    private void Update()
    {
        if (!audioSource || !volumeFetched) return;
        audioSource.volume = HasCustomVolume ? Volume * CustomVolume : Volume;
    }
}

public partial class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup MicrophoneSoundGroup;
    public AudioMixerGroup TTSSoundGroup;
}

public partial class AudioListenerFollow : MonoBehaviour
{
    public static AudioListenerFollow instance;
}

public partial class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];

    public void Play(Vector3 position)
    {
        if (Sounds.Length == 0) return;
        var go = new GameObject("Sound One Shot");
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = Sounds[Random.Range(0, Sounds.Length)];
        source.Play();
        Object.Destroy(go, source.clip.length + 0.1f);
    }
}
