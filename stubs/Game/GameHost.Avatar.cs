// Stand-in for R.E.P.O. (game assembly): the player avatar prefab, the voice prefab and the host's player mover.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class GameHost
{
    private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    private static readonly Color[] colours = { new Color(0.9f, 0.3f, 0.2f), new Color(0.2f, 0.5f, 0.9f),
        new Color(0.3f, 0.8f, 0.3f), new Color(0.9f, 0.8f, 0.2f) };

    private static void BuildPrefabs()
    {
        Shader.Register("Standard", "_Color", "_AlbedoColor", "_EmissionColor", "_OffsetX", "_ColorOverlayAmount");
        GameObject tts = new GameObject("TTS Voice");
        TTSVoice ttsVoice = tts.AddComponent<TTSVoice>();
        ttsVoice.audioSource = tts.AddComponent<AudioSource>();
        ttsVoice.audioSource.maxDistance = 20f;
        AudioLowPassLogic ttsFilter = tts.AddComponent<AudioLowPassLogic>();

        voicePrefab = new GameObject("Voice");
        AudioSource voiceSource = voicePrefab.AddComponent<AudioSource>();
        voiceSource.maxDistance = 20f;
        PlayerVoiceChat voiceChat = voicePrefab.AddComponent<PlayerVoiceChat>();
        voiceChat.TTSprefab = tts;
        voiceChat.lowPassLogic = voicePrefab.AddComponent<AudioLowPassLogic>();
        voiceChat.lowPassLogicTTS = ttsFilter;
        voiceChat.mixerMicrophoneSound = AudioManager.instance.MicrophoneSoundGroup;
        voiceChat.mixerTTSSound = AudioManager.instance.TTSSoundGroup;
        Resources.Register("TTS Voice", tts);
        Resources.Register("Voice", voicePrefab);
    }

    private static PlayerAvatar SpawnAvatar(int index, Vector3 position)
    {
        bool local = index == localIndex;
        var go = new GameObject("Player p" + (index + 1));
        go.transform.position = position;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = "p" + (index + 1);
        avatar.steamID = "7656119800000000" + (index + 1);
        avatar.isLocal = local;
        avatar.playerTransform = go.transform;
        avatar.jumpSound.Sounds = new[] { Clip("Player Jump", 0.2f) };
        avatar.landSound.Sounds = new[] { Clip("Player Land", 0.2f) };
        if (multiplayer)
        {
            avatar.photonView = go.AddComponent<PhotonView>();
            avatar.photonView.OwnerActorNr = index + 1;
        }
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up * 0.9f;
        capsule.height = 1.8f;
        capsule.radius = 0.35f;

        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.playerHealth.healthMaterialColor = new Gradient();
        avatar.playerHealth.healthMaterialColor.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 0.1f, 0.1f), 0f), new GradientColorKey(new Color(0.2f, 1f, 0.3f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        avatar.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();

        GameObject vision = Child(go, "Vision", Vector3.up * 1.5f);
        avatar.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = vision.transform;
        avatar.localCamera = vision.AddComponent<PlayerLocalCamera>();

        PhysGrabber grabber = go.AddComponent<PhysGrabber>();
        grabber.playerAvatar = avatar;
        grabber.isLocal = local;
        grabber.startSound.Sounds = new[] { Clip("Grab Start", 0.15f) };
        grabber.stopSound.Sounds = new[] { Clip("Grab Stop", 0.15f) };
        grabber.physGrabBeamMaterial = new Material(Shader.Find("Standard")) { name = "Phys Grab Beam" };
        GameObject beam = Child(vision, "Grab Beam", Vector3.zero);
        grabber.physGrabBeamComponent = beam.AddComponent<PhysGrabBeam>();
        grabber.physGrabBeamComponent.PhysGrabPointOrigin = Child(beam, "Grab Point Origin", new Vector3(0.25f, -0.3f, 0.4f)).transform;

        GameObject voice = Object.Instantiate(voicePrefab, go.transform);
        voice.name = "Voice";
        voice.transform.localPosition = Vector3.up * 1.5f;
        PlayerVoiceChat voiceChat = voice.GetComponent<PlayerVoiceChat>();
        GameObject tts = Object.Instantiate(voiceChat.TTSprefab, voice.transform);
        tts.transform.localPosition = Vector3.zero;
        voiceChat.ttsAudioSource = tts.GetComponent<AudioSource>();
        avatar.voiceChat = voiceChat;

        avatar.playerAvatarVisuals = BuildVisuals(go, avatar, colours[index % colours.Length]);
        go.AddComponent<HostPlayerMover>();

        if (local)
        {
            PlayerAvatar.instance = avatar;
            PhysGrabber.instance = grabber;
            PlayerVoiceChat.instance = voiceChat;
            if (multiplayer) voice.AddComponent<Photon.Voice.Unity.Recorder>();
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.mass = 1f;
            PlayerController controller = go.AddComponent<PlayerController>();
            controller.rb = body;
            controller.playerAvatar = go;
            controller.playerAvatarScript = avatar;
            PlayerController.instance = controller;
            vision.tag = "MainCamera";
            vision.AddComponent<Camera>();
            CameraAim.Instance = vision.AddComponent<CameraAim>();
            AudioListenerFollow.instance = vision.AddComponent<AudioListenerFollow>();
        }
        return avatar;
    }

    // host: the player picks another colour in the game's menu (the albedo of its body material).
    public static void Colour(int p, Color colour)
    {
        PlayerAvatar avatar = Player(p);
        if (!avatar) return;
        foreach (Renderer renderer in avatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.sharedMaterials)
                if (material && material.name == "Player Avatar - Body") material.SetColor("_AlbedoColor", colour);
    }

    // host: the player's model has not loaded (its visual rig holds no renderers).
    public static void NoModel(int p)
    {
        PlayerAvatar avatar = Player(p);
        if (!avatar) return;
        foreach (Renderer renderer in avatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
            Object.DestroyImmediate(renderer);
    }

    private static PlayerAvatarVisuals BuildVisuals(GameObject avatarObject, PlayerAvatar avatar, Color colour)
    {
        Material body = new Material(Shader.Find("Standard")) { name = "Player Avatar - Body" };
        body.SetColor("_AlbedoColor", colour);
        Material health = new Material(Shader.Find("Standard")) { name = "Player Avatar - Health " + avatar.playerName };
        health.SetColor("_AlbedoColor", avatar.playerHealth.healthMaterialColor.Evaluate(1f));
        health.SetColor("_EmissionColor", Color.black);
        health.SetFloat("_OffsetX", 0f);
        Material eye = new Material(Shader.Find("Standard")) { name = "Player Avatar - Eye" };
        eye.SetColor("_AlbedoColor", Color.white);

        GameObject root = Child(avatarObject, "Player Visuals", Vector3.zero);
        PlayerAvatarVisuals visuals = root.AddComponent<PlayerAvatarVisuals>();
        GameObject tilt = Child(root, "ANIM TILT", Vector3.zero);
        GameObject lean = Child(tilt, "ANIM LEAN", Vector3.zero);
        GameObject mesh = Child(lean, "Mesh", Vector3.zero);
        GameObject legTwist = Child(mesh, "ANIM LEG TWIST", Vector3.up * 0.55f);
        Leg(legTwist, "L", -0.12f, body);
        Leg(legTwist, "R", 0.12f, body);
        Part(legTwist, "mesh_body_bot", new Vector3(0f, 0.05f, 0f), new Vector3(0.4f, 0.25f, 0.3f), body);
        GameObject topUp = Child(legTwist, "ANIM BODY TOP UP", Vector3.up * 0.2f);
        GameObject topSide = Child(topUp, "ANIM BODY TOP SIDE", Vector3.zero);
        Part(topSide, "mesh_body_top", new Vector3(0f, 0.2f, 0f), new Vector3(0.45f, 0.4f, 0.32f), body, health);

        PlayerAvatarRightArm rightArm = root.AddComponent<PlayerAvatarRightArm>();
        GameObject rightParent = Child(topSide, "ANIM ARM R PARENT", new Vector3(0.3f, 0.3f, 0f));
        GameObject rightArmObject = Child(rightParent, "ANIM ARM R", Vector3.zero);
        Part(rightArmObject, "mesh_arm_r", new Vector3(0f, -0.2f, 0f), new Vector3(0.1f, 0.4f, 0.1f), body);
        rightArm.rightArmParentTransform = rightParent.transform;
        rightArm.rightArmTransform = rightArmObject.transform;
        rightArm.basePose = new Vector3(0f, 0f, 5f);
        rightArm.grabberClawParent = Child(rightArmObject, "Grabber Claw", new Vector3(0f, -0.4f, 0f)).transform;
        rightArm.grabberOrb = Child(rightArmObject, "Grabber Orb", new Vector3(0f, -0.45f, 0.05f)).transform;
        rightArm.mapToolController = rightArmObject.AddComponent<MapToolController>();
        rightArm.mapToolController.VisualTransform = Child(rightArmObject, "Map Tool", new Vector3(0f, -0.4f, 0.1f)).transform;
        Part(rightArm.grabberOrb.gameObject, "mesh_grabber_orb", Vector3.zero, Vector3.one * 0.08f, eye);

        PlayerAvatarLeftArm leftArm = root.AddComponent<PlayerAvatarLeftArm>();
        GameObject leftArmObject = Child(topSide, "ANIM ARM L", new Vector3(-0.3f, 0.3f, 0f));
        Part(leftArmObject, "mesh_arm_l", new Vector3(0f, -0.2f, 0f), new Vector3(0.1f, 0.4f, 0.1f), body);
        leftArm.leftArmTransform = leftArmObject.transform;
        leftArm.basePose = new Vector3(0f, 0f, -5f);

        GameObject headUp = Child(topSide, "ANIM HEAD UP", Vector3.up * 0.45f);
        GameObject headSide = Child(headUp, "ANIM HEAD SIDE", Vector3.zero);
        GameObject headLook = Child(headSide, "ANIM HEAD LOOK", Vector3.zero);
        GameObject headTop = Child(headLook, "ANIM HEAD TOP", Vector3.up * 0.05f);
        Part(headTop, "mesh_head_top", new Vector3(0f, 0.18f, 0f), new Vector3(0.5f, 0.39f, 0.52f), body);
        GameObject headBottom = Child(headLook, "ANIM HEAD BOT", Vector3.zero);
        Part(headBottom, "mesh_head_bot_sphere", new Vector3(0f, -0.17f, 0f), new Vector3(0.5f, 0.36f, 0.5f), body);
        Part(headBottom, "mesh_head_bot_flat", new Vector3(0f, -0.1f, 0f), new Vector3(0.5f, 0.2f, 0.5f), body)
            .gameObject.SetActive(false);

        PlayerEyes eyes = headTop.AddComponent<PlayerEyes>();
        eyes.eyeLeft = Child(headTop, "eye_l", new Vector3(-0.1f, 0.2f, 0.24f)).transform;
        eyes.eyeRight = Child(headTop, "eye_r", new Vector3(0.1f, 0.2f, 0.24f)).transform;
        eyes.pupilLeft = Part(eyes.eyeLeft.gameObject, "pupil_l", new Vector3(0f, 0f, 0.03f), Vector3.one * 0.05f, eye).transform;
        eyes.pupilRight = Part(eyes.eyeRight.gameObject, "pupil_r", new Vector3(0f, 0f, 0.03f), Vector3.one * 0.05f, eye).transform;

        PlayerAvatarTalkAnimation talk = root.AddComponent<PlayerAvatarTalkAnimation>();
        talk.objectToRotate = headBottom;

        Animator animator = root.AddComponent<Animator>();
        var parameters = new List<AnimatorControllerParameter>();
        foreach (string name in new[] { "Moving", "Sprinting", "Turning", "Crouching", "Crawling", "Tumbling",
                     "TumblingMove", "Grabbing", "Sliding", "Jumping", "Falling" })
            parameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Bool });
        parameters.Add(new AnimatorControllerParameter { name = "SprintingImpulse", type = AnimatorControllerParameterType.Trigger });
        animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = "Player Avatar Controller", parameters = parameters.ToArray(), layerCount = 3,
        };

        visuals.meshParent = mesh;
        visuals.tiltTransform = tilt.transform;
        visuals.leanTransform = lean.transform;
        visuals.legTwistTransform = legTwist.transform;
        visuals.bodyTopUpTransform = topUp.transform;
        visuals.bodyTopSideTransform = topSide.transform;
        visuals.headUpTransform = headUp.transform;
        visuals.headSideTransform = headSide.transform;
        visuals.headLookAtTransform = headLook.transform;
        visuals.attachPointJawTop = headTop.transform;
        visuals.attachPointJawBottom = headBottom.transform;
        visuals.playerEyes = eyes;
        return visuals;
    }

    private static void Leg(GameObject parent, string side, float x, Material material)
    {
        GameObject top = Child(parent, $"ANIM LEG {side} TOP", new Vector3(x, 0f, 0f));
        GameObject bottom = Child(top, $"ANIM LEG {side} BOT", new Vector3(0f, -0.28f, 0f));
        Part(bottom, "mesh_leg_" + side.ToLowerInvariant(), new Vector3(0f, -0.12f, 0f), new Vector3(0.12f, 0.26f, 0.12f), material);
    }

    private static MeshRenderer Part(GameObject parent, string name, Vector3 localPosition, Vector3 size, params Material[] materials)
    {
        GameObject go = Child(parent, name, localPosition);
        string key = name + size;
        if (!meshes.TryGetValue(key, out Mesh mesh) || !mesh) meshes[key] = mesh = BoxMesh(name, size);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return renderer;
    }

    private static Mesh BoxMesh(string name, Vector3 size)
    {
        var vertices = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            vertices.Add(Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
        var triangles = new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0, true);
        return mesh;
    }

    private static AudioClip Clip(string name, float seconds)
    {
        const int rate = 16000;
        int length = Mathf.Max(1, Mathf.RoundToInt(seconds * rate));
        float[] data = new float[length];
        for (int i = 0; i < length; i++) data[i] = 0.2f * Mathf.Sin(i * 2f * Mathf.PI * 320f / rate) * (1f - (float)i / length);
        AudioClip clip = AudioClip.Create(name, length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}

// host: walks a player toward a point (or the mimic), through the game's input for the local player.
public sealed class HostPlayerMover : MonoBehaviour
{
    private Vector3 target;
    private float speed;
    private bool walking, following;
    private PlayerAvatar avatar;
    private PlayerController controller;

    private void Awake() => avatar = GetComponent<PlayerAvatar>();

    public void WalkTo(Vector3 point, float metresPerSecond)
    {
        target = point;
        speed = metresPerSecond;
        walking = true;
        following = false;
    }

    public void FollowMimic(float metresPerSecond)
    {
        speed = metresPerSecond;
        walking = following = true;
    }

    public void Stop()
    {
        walking = following = false;
        if (controller && InputManager.instance) InputManager.instance.HostMove(Vector2.zero);
    }

    private void FixedUpdate()
    {
        controller = GetComponent<PlayerController>();
        if (!walking) return;
        if (avatar.Dead) { Stop(); return; }
        if (following && !FindMimic(out target)) { if (controller) InputManager.instance.HostMove(Vector2.zero); return; }
        Vector3 delta = target - transform.position;
        delta.y = 0f;
        float stopAt = following ? 1.2f : 0.05f;
        if (delta.magnitude <= stopAt)
        {
            if (following) { if (controller) InputManager.instance.HostMove(Vector2.zero); return; }
            Stop();
            return;
        }
        Vector3 direction = delta.normalized;
        transform.rotation = Quaternion.LookRotation(direction);
        if (controller)
        {
            controller.MoveSpeed = speed;
            float step = speed * Time.fixedDeltaTime;
            float scale = step > delta.magnitude - stopAt ? Mathf.Max(0f, delta.magnitude - stopAt) / step : 1f;
            if (InputManager.instance) InputManager.instance.HostMove(new Vector2(direction.x, direction.z) * scale);
            return;
        }
        Vector3 move = direction * Mathf.Min(speed * Time.fixedDeltaTime, delta.magnitude - stopAt);
        if (!GameHost.Blocked(this, move)) transform.position += move;
    }

    private static bool FindMimic(out Vector3 position)
    {
        foreach (Rigidbody body in FindObjectsOfType<Rigidbody>())
            if (body && body.gameObject.name == GameHost.MimicName) { position = body.position; return true; }
        position = Vector3.zero;
        return false;
    }
}
