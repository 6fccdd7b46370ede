/*
 * Keeps one mimic in step between the host and the other players over a Photon custom event, and
 * shares recorded voice phrases so the mimic can replay them. The host sends state, despawn,
 * speech and attack-voice packets, and non-host players send grab requests to it. Each player
 * uploads its own phrases in chunks, and the host relays phrases when the mimic uses them. Nearly
 * every entry point first calls RefreshSession, which clears caches, queues and coroutines when
 * the run, room, local actor or save changes, and increments sessionGeneration so that running
 * coroutines stop themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;

namespace FalseFriend;

public sealed class MimicNetwork : MonoBehaviour
{
    /// <summary>
    /// Used both as the event name for NetworkedEvent and as element 0 of every packet; Receive
    /// drops any packet whose first element differs.
    /// </summary>
    private const string Protocol = "FalseFriend/1";
    private NetworkedEvent networkEvent;
    private MimicDirector director;
    private VoiceCaptureService voice;
    /// <summary>
    /// sequence numbers outgoing state and despawn packets, and lastReceivedSequence rejects older
    /// or repeated ones; starting at -1 lets the first packet, numbered 1 by ++sequence, through.
    /// </summary>
    private int sequence, lastReceivedSequence = -1, receivedScene = -1, observedMasterActor;
    private float nextLocalVoiceSendAt, pruneAt;
    /// <summary>
    /// speechPending stops SendSpeech from starting a second recorded phrase while one is still
    /// being transmitted.
    /// </summary>
    private bool localVoiceTransmitting, sessionActive, sessionObserved, speechPending;
    private object observedRoom;
    private string observedSave;
    /// <summary>
    /// Coroutines capture sessionGeneration when they start and abort once it no longer matches,
    /// because the session they belonged to has been wiped.
    /// </summary>
    private int observedLocalActor, sessionGeneration;
    /// <summary>
    /// Phrases are keyed as "actor:id"; phraseOrder keeps insertion order so Remember can evict the
    /// oldest once there are more than 96.
    /// </summary>
    private readonly Dictionary<string, VoicePhrase> phrases = new();
    private readonly VoiceClipRotation voiceRotation = new(Environment.TickCount);
    /// <summary>
    /// Local phrases waiting to upload; LocalPhrase keeps at most 8 and drops the oldest first.
    /// </summary>
    private readonly Queue<VoicePhrase> outgoingVoice = new();
    private readonly Queue<string> phraseOrder = new();
    /// <summary>
    /// Partly received uploads keyed as "actor:id"; Update drops any whose first chunk arrived more
    /// than 12 seconds ago.
    /// </summary>
    private readonly Dictionary<string, Incoming> incoming = new();
    /// <summary>
    /// actorRateLimit holds when each actor last started a direct upload; grabRateLimit holds the
    /// earliest time the next held-grab request from each sender is accepted.
    /// </summary>
    private readonly Dictionary<int, float> actorRateLimit = new(), grabRateLimit = new();
    private PendingAttackVoice pendingAttackVoice;

    internal void Initialize(MimicDirector owner, VoiceCaptureService capture)
    {
        director = owner;
        voice = capture;
        // Every packet sent under the protocol name arrives in Receive, which routes it by its
        // kind.
        networkEvent = new NetworkedEvent(Protocol, Receive);
        // The first call always resets because sessionObserved starts false, and this records the
        // room, actor and save now in use.
        RefreshSession();
        capture.LocalPhraseCaptured += LocalPhrase;
    }

    private void OnDestroy()
    {
        // Removes the handler so the capture service no longer calls into this destroyed
        // component.
        if (voice) voice.LocalPhraseCaptured -= LocalPhrase;
    }

    private bool RefreshSession()
    {
        var active = RunManager.instance && !SemiFunc.MenuLevel();
        var multiplayer = GameBridge.Multiplayer;
        var room = multiplayer ? PhotonNetwork.CurrentRoom : null;
        var localActor = multiplayer && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
        var save = active ? GameBridge.SaveIdentity ?? "" : "";
        // Any change in whether a run is active outside the menu, in the room object, the local
        // actor number or the save identity counts as a new session, and all per-session state is
        // cleared.
        if (!sessionObserved || active != sessionActive || room != observedRoom || localActor != observedLocalActor || !string.Equals(save, observedSave, StringComparison.Ordinal))
        {
            sessionGeneration++;
            // Stops uploads, relays and recorded-speech sends; the flags those coroutines set are
            // reset explicitly just below.
            StopAllCoroutines();
            phrases.Clear();
            phraseOrder.Clear();
            incoming.Clear();
            actorRateLimit.Clear();
            grabRateLimit.Clear();
            voiceRotation.Clear();
            outgoingVoice.Clear();
            localVoiceTransmitting = false;
            nextLocalVoiceSendAt = 0f;
            pruneAt = 0f;
            sequence = 0;
            lastReceivedSequence = -1;
            speechPending = false;
            pendingAttackVoice = null;
            if (voice) voice.ClearSession();
            sessionObserved = true;
            observedRoom = room;
            observedLocalActor = localActor;
            observedSave = save;
            sessionActive = active;
        }
        // A new master client restarts numbering in both directions, so the new host's first
        // packet, numbered 1, is accepted.
        var masterActor = multiplayer && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
        if (masterActor != observedMasterActor)
        {
            observedMasterActor = masterActor;
            lastReceivedSequence = -1;
            sequence = 0;
        }
        // A scene change resets only the receive side, letting the host's numbering run on without
        // stale packets blocking new ones.
        var scene = SceneManager.GetActiveScene().handle;
        if (scene != receivedScene)
        {
            receivedScene = scene;
            lastReceivedSequence = -1;
        }
        // Callers treat false as "do nothing", so no sends or receives happen in menus or outside
        // a run.
        return sessionActive;
    }

    private void Update()
    {
        RefreshSession();
        TryPlayPendingAttackVoice();
        TryTransmitLocalVoice();
        // Pruning runs at most every 3 seconds; keys are collected first because a dictionary
        // cannot be changed while it is being enumerated.
        if (Time.unscaledTime < pruneAt) return;
        pruneAt = Time.unscaledTime + 3f;
        var stale = new List<string>();
        foreach (var item in incoming) if (Time.unscaledTime - item.Value.Started > 12f) stale.Add(item.Key);
        foreach (var key in stale) incoming.Remove(key);
    }

    private static object[] Packet(int kind, params object[] body)
    {
        // Layout is [protocol, kind, sender's level, body...]; for example Packet(1, 5) gives four
        // elements, which is the exact length a despawn receiver requires.
        var packet = new object[body.Length + 3]; packet[0] = Protocol; packet[1] = kind; packet[2] = GameBridge.Level;
        Array.Copy(body, 0, packet, 3, body.Length); return packet;
    }

    private void Raise(object[] packet, bool reliable)
    {
        // Sends only to other players, so every sender applies the effect on its own side as well.
        if (!RefreshSession() || !GameBridge.Multiplayer || networkEvent == null) return;
        networkEvent.RaiseEvent(packet, NetworkingEvents.RaiseOthers,
            new SendOptions { Reliability = reliable });
    }

    internal void SendState(MimicActor actor, bool reliable = false)
    {
        if (!RefreshSession() || !GameBridge.Authority || !actor) return;
        var p = actor.AuthoritativePosition;
        // A full state packet has 24 elements; receivers also accept the shorter layouts of 10,
        // 11, 14, 17 or 20 elements and use defaults for the missing fields.
        Raise(Packet(0, actor.SourceActor, p.x, p.y, p.z, actor.transform.eulerAngles.y,
            (int)actor.State, ++sequence,
            actor.DirectTestSpawn, actor.AttackTargetActor, actor.AttackElapsed, actor.AttackSerial,
            actor.JumpElapsed, actor.JumpSerial, actor.MannerismPaused, actor.PursuitTargetActor,
            actor.LureElapsed, actor.PersistentPursuit, PhotonNetwork.Time, actor.Incarnation,
            actor.Health, actor.NetworkStopped), reliable);
    }

    internal void SendGrabHold(MimicActor actor, int serial, bool held, Vector3 grip, Vector3 pull)
    {
        // The actor must be the director's current mimic with a positive incarnation and serial,
        // and both vectors must be finite.
        if (!RefreshSession() || !actor || director.Active != actor || actor.Incarnation <= 0 || serial <= 0
            || !GameBridge.Finite(grip) || !GameBridge.Finite(pull)) return;
        // The host applies its own grab directly under its own actor number instead of sending a
        // packet.
        if (GameBridge.Authority)
        {
            actor.ReceiveGrabHold(observedLocalActor, serial, held, grip, pull);
            return;
        }
        // Held updates go unreliably because they repeat often, while a release goes reliably so
        // it cannot be lost.
        Raise(Packet(7, actor.Incarnation, serial, held, grip.x, grip.y, grip.z, pull.x, pull.y, pull.z), !held);
    }

    private void ReceiveGrabHold(int sender, int level, object[] packet)
    {
        // Only the host handles grab requests, and only from a sender still in the room who is on
        // the same level.
        if (!GameBridge.Multiplayer || !GameBridge.Authority || !GameBridge.InExpedition || level != GameBridge.Level
            || sender <= 0 || PhotonNetwork.CurrentRoom.GetPlayer(sender) == null) return;
        var active = director.Active;
        // TryRead checks the request against the active mimic's incarnation, so requests aimed at
        // an earlier mimic are rejected.
        if (!active || !MimicGrabWireFormat.TryRead(packet, sender, level, active.Incarnation,
                out var request)) return;
        var grip = new Vector3(request.GripX, request.GripY, request.GripZ);
        var pull = new Vector3(request.PullX, request.PullY, request.PullZ);
        // Held requests are limited to one every 25 ms per sender; a release always passes but
        // still sets the timestamp.
        if (request.Held && grabRateLimit.TryGetValue(sender, out var allowedAt)
            && Time.unscaledTime < allowedAt) return;
        grabRateLimit[sender] = Time.unscaledTime + 0.025f;
        active.ReceiveGrabHold(request.Sender, request.Serial, request.Held, grip, pull);
    }

    internal void SendDespawn()
    {
        // The despawn takes a sequence number too, so receivers drop state packets that were sent
        // before it.
        if (RefreshSession() && GameBridge.Authority) Raise(Packet(1, ++sequence), true);
    }

    internal void SendSpeech(MimicActor actor, int lure, bool useRecording)
    {
        if (!RefreshSession() || !GameBridge.Authority || !GameBridge.InExpedition || !actor || speechPending) return;
        if (useRecording)
        {
            // Picks a phrase for the player the mimic is copying; the lure level is clamped to
            // 0–4, the range that receivers accept for kind 3.
            var chosen = voiceRotation.Choose(actor.SourceActor, phrases.Values);
            if (chosen != null)
            {
                StartCoroutine(SendRecordedSpeech(actor, chosen, Mathf.Clamp(lure, 0, 4),
                    sessionGeneration));
                return;
            }
        }
        // If no recording is used, the speech goes out with an empty id, which receivers play
        // without a phrase lookup.
        actor.PlaySpeech("", lure);
        Raise(Packet(3, actor.SourceActor, "", Mathf.Clamp(lure, 0, 4)), true);
    }

    internal bool SendAttackVoice(MimicActor actor, int serial)
    {
        if (!RefreshSession() || !GameBridge.Authority || !actor || director.Active != actor) return false;
        var chosen = voiceRotation.Choose(actor.SourceActor, phrases.Values); if (chosen == null) return false;
        // The host plays the attack voice locally, announces the phrase id as kind 5, and relays
        // the audio so other players can assemble it.
        actor.PlayAttackVoice(chosen.Id, serial, observedMasterActor);
        Raise(Packet(5, actor.SourceActor, chosen.Id, serial), true);
        if (GameBridge.Multiplayer) StartCoroutine(Transmit(chosen, true, sessionGeneration));
        return true;
    }

    private void ReceiveAttackVoice(int sender, int level, object[] packet)
    {
        // Accepted only from the current master, with exactly six elements, a positive actor and
        // serial, and a valid phrase id.
        if (!GameBridge.Multiplayer || !GameBridge.InExpedition || sender != observedMasterActor
            || level != GameBridge.Level || packet.Length != 6 || packet[3] is not int actor || actor <= 0
            || packet[4] is not string id || !VoiceWireFormat.IsCanonicalId(id) || packet[5] is not int serial || serial <= 0) return;
        // Stored rather than played, because the local mimic may not yet have reached this attack;
        // Update retries until it expires 1.5 seconds later.
        pendingAttackVoice = new PendingAttackVoice
        {
            SourceActor = actor, PhraseId = id, Serial = serial, AuthorityActor = sender,
            Level = level, Scene = receivedScene, ExpiresAt = Time.unscaledTime + 1.5f,
        };
        TryPlayPendingAttackVoice();
    }

    private void TryPlayPendingAttackVoice()
    {
        var pending = pendingAttackVoice;
        if (pending == null) return;
        // Dropped if the session ended, it expired, or the scene, level or master changed since it
        // arrived.
        if (!sessionActive || !GameBridge.InExpedition || Time.unscaledTime >= pending.ExpiresAt
            || pending.Scene != receivedScene || pending.Level != GameBridge.Level
            || pending.AuthorityActor != observedMasterActor)
        {
            pendingAttackVoice = null; return;
        }
        var active = director.Active;
        // Kept waiting while the local mimic is copying another player or has not yet reached this
        // attack serial.
        if (!active || active.SourceActor != pending.SourceActor || active.AttackSerial < pending.Serial) return;
        // Dropped once the local mimic is on a later attack, is no longer attacking, or has
        // finished the bite cycle.
        if (active.AttackSerial > pending.Serial || active.State != MimicState.Attack
            || active.AttackElapsed >= BiteAttackCycle.Duration) { pendingAttackVoice = null; return; }
        // Plays only once the attack reaches the grab moment; if PlayAttackVoice returns false,
        // the voice stays pending for the next Update.
        if (active.AttackElapsed >= BiteAttackCycle.GrabAt && active.PlayAttackVoice(pending.PhraseId, pending.Serial,
                pending.AuthorityActor)) pendingAttackVoice = null;
    }

    private IEnumerator SendRecordedSpeech(MimicActor actor, VoicePhrase chosen, int lure, int generation)
    {
        // The flag covers the whole wait, and the finally block clears it when the coroutine ends.
        speechPending = true;
        // The scene is captured so that a scene change during the transmission cancels the speech.
        var scene = receivedScene;
        try
        {
            // The audio is sent before the kind 3 packet because receivers drop speech that names
            // a phrase they do not yet hold.
            if (GameBridge.Multiplayer) yield return Transmit(chosen, true, generation);
            // Every condition is checked again because many frames may have passed; the session,
            // host role, mimic, disguise, phrase and speaker must all still match.
            if (!RefreshSession() || generation != sessionGeneration || !GameBridge.Authority || !GameBridge.InExpedition
                || scene != receivedScene || !actor || director.Active != actor
                || actor.SourceActor != chosen.ActorNumber || FindPhrase(chosen.ActorNumber, chosen.Id) == null
                || (GameBridge.Multiplayer && PhotonNetwork.CurrentRoom.GetPlayer(chosen.ActorNumber) == null)) yield break;
            actor.PlaySpeech(chosen.Id, lure);
            Raise(Packet(3, chosen.ActorNumber, chosen.Id, lure), true);
        }
        finally
        {
            speechPending = false;
        }
    }

    internal VoicePhrase FindPhrase(int actor, string id)
    {
        // Returns null for an invalid id or an unknown "actor:id" key, and outside an active
        // session.
        return RefreshSession() && VoiceWireFormat.IsCanonicalId(id)
            && phrases.TryGetValue(actor + ":" + id, out var phrase) ? phrase : null;
    }

    private void Remember(VoicePhrase phrase)
    {
        var key = phrase.ActorNumber + ":" + phrase.Id;
        // A duplicate is ignored, so the first copy stays and its place in the eviction order does
        // not change.
        if (phrases.ContainsKey(key)) return;
        phrases[key] = phrase;
        // Once more than 96 phrases are held, the oldest keys are evicted from the dictionary
        // first.
        phraseOrder.Enqueue(key);
        while (phraseOrder.Count > 96) phrases.Remove(phraseOrder.Dequeue());
    }

    private void LocalPhrase(VoicePhrase original)
    {
        var generation = sessionGeneration;
        // Accepts only the local player's phrase with 1–2 channels, a rate of 8–48 kHz, whole
        // frames and a length of 0.5–4 seconds; for 44100 Hz stereo that means an even sample
        // count and between 22050 and 176400 frames.
        if (!RefreshSession() || generation != sessionGeneration || original == null || original.ActorNumber != observedLocalActor
            || original.Samples == null || original.Channels is < 1 or > 2 || original.SampleRate is < 8000 or > 48000
            || original.Samples.Length % original.Channels != 0 || original.Samples.Length / original.Channels < original.SampleRate / 2
            || original.Samples.Length / original.Channels > original.SampleRate * 4
            || !VoiceWireFormat.IsCanonicalId(original.Id)) return;
        // Phrases are stored and sent as 16 kHz mono, whatever format they were captured in.
        var phrase = Mono16k(original);
        Remember(phrase);
        // Single player only stores the phrase; in multiplayer it is queued, with at most 8 held
        // and the oldest dropped, then sent when allowed.
        if (GameBridge.Multiplayer)
        {
            while (outgoingVoice.Count >= 8) outgoingVoice.Dequeue();
            outgoingVoice.Enqueue(phrase);
            TryTransmitLocalVoice();
        }
    }

    private void TryTransmitLocalVoice()
    {
        // Only one upload runs at a time, and a new one starts at most every 12 seconds; receivers
        // reject a new direct upload from the same actor within 8 seconds.
        if (!sessionActive || !GameBridge.Multiplayer || localVoiceTransmitting
            || outgoingVoice.Count == 0 || Time.unscaledTime < nextLocalVoiceSendAt) return;
        var generation = sessionGeneration;
        var phrase = outgoingVoice.Dequeue();
        localVoiceTransmitting = true;
        nextLocalVoiceSendAt = Time.unscaledTime + 12f;
        StartCoroutine(TransmitQueuedLocalVoice(phrase, generation));
    }

    private IEnumerator TransmitQueuedLocalVoice(VoicePhrase phrase, int generation)
    {
        // The flag is cleared only for the same generation; otherwise RefreshSession has already
        // reset it, and a newer upload may own it.
        try { yield return Transmit(phrase, false, generation); }
        finally { if (generation == sessionGeneration) localVoiceTransmitting = false; }
    }

    /// <summary>
    /// Resamples by linear interpolation between neighbouring frames and averages the channels into
    /// one.
    /// </summary>
    private static VoicePhrase Mono16k(VoicePhrase source)
    {
        // Audio that is already 16 kHz mono is returned as the same object, not copied.
        if (source.SampleRate == 16000 && source.Channels == 1) return source;
        var frames = source.Samples.Length / source.Channels;
        // The output length is scaled to 16 kHz and capped at 64000 samples, which is 4 seconds;
        // for example, 88200 frames at 44100 Hz give 32000 samples.
        var count = Math.Min(64000, (int)((long)frames * 16000 / source.SampleRate));
        var mono = new short[count];
        for (var i = 0; i < count; i++)
        {
            // The source position for output sample i is i·rate/16000; at 44100 Hz, sample 1 maps
            // to 2.75625, so left is 2, right is 3 and fraction is 0.75625.
            var position = (long)i * source.SampleRate / 16000d;
            // Both neighbours are clamped to the last frame so the read never runs past the end of
            // the buffer.
            var left = Math.Min(frames - 1, (int)position);
            var right = Math.Min(frames - 1, left + 1);
            var fraction = (float)(position - left);
            float a = 0, b = 0;
            for (var channel = 0; channel < source.Channels; channel++)
            { a += source.Samples[left * source.Channels + channel]; b += source.Samples[right * source.Channels + channel]; }
            // The summed channels are divided by the channel count to average them, then rounded
            // and clamped to the 16-bit range.
            mono[i] = (short)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(a, b, fraction) / source.Channels), short.MinValue, short.MaxValue);
        }
        return new VoicePhrase(source.Id, source.ActorNumber, 16000, 1, mono);
    }

    private IEnumerator Transmit(VoicePhrase phrase, bool relay, int generation)
    {
        byte[] pcm;
        if (!VoiceWireFormat.TryEncodePcm(phrase, out pcm)) yield break;
        // The part count is the ceiling division; a buffer 2.5 times MaxPartBytes long gives 3
        // parts, the last one half full.
        var total = (pcm.Length + VoiceWireFormat.MaxPartBytes - 1) / VoiceWireFormat.MaxPartBytes;
        for (var part = 0; part < total; part++)
        {
            // Checked before each chunk: a relay needs this player to still be host, and an upload
            // needs the phrase to still belong to the local actor.
            if (!RefreshSession() || generation != sessionGeneration || !GameBridge.Multiplayer
                || (relay ? !GameBridge.Authority : phrase.ActorNumber != observedLocalActor)) yield break;
            // The transfer stops if the player who recorded the phrase has left the room.
            if (PhotonNetwork.CurrentRoom.GetPlayer(phrase.ActorNumber) == null) yield break;
            var length = Math.Min(VoiceWireFormat.MaxPartBytes, pcm.Length - part * VoiceWireFormat.MaxPartBytes);
            var bytes = new byte[length];
            Array.Copy(pcm, part * VoiceWireFormat.MaxPartBytes, bytes, 0, length);
            // Each chunk repeats the actor, id, part index, total, rate and channels so receivers
            // can file it on its own.
            Raise(Packet(relay ? VoiceWireFormat.RelayKind : VoiceWireFormat.UploadKind, phrase.ActorNumber, phrase.Id, part, total, phrase.SampleRate, phrase.Channels, bytes), true);
            // Waits 60 ms of real time between chunks, so n parts take about n × 0.06 seconds.
            yield return new WaitForSecondsRealtime(0.06f);
        }
    }

    private void Receive(EventData message)
    {
        try
        {
            // Every packet must carry the protocol string, an int kind and an int level before it
            // is routed.
            if (!RefreshSession() || message == null
                || message.CustomData is not object[] packet || packet.Length < 3
                || packet[0] as string != Protocol || packet[1] is not int kind || packet[2] is not int level) return;
            // Voice, attack-voice and grab packets are routed before the master-only check because
            // their senders differ; each handler checks its own sender.
            if (kind == VoiceWireFormat.UploadKind || kind == VoiceWireFormat.RelayKind)
            {
                ReceiveVoice(message.Sender, packet);
                return;
            }
            if (kind == 5)
            {
                ReceiveAttackVoice(message.Sender, level, packet);
                return;
            }
            if (kind == 7)
            {
                ReceiveGrabHold(message.Sender, level, packet);
                return;
            }
            // Kinds 0, 1 and 3 are applied only on a non-host player, only from the current
            // master, and only on the same level.
            if (!GameBridge.Multiplayer || message.Sender != PhotonNetwork.MasterClient?.ActorNumber
                || !GameBridge.InExpedition || level != GameBridge.Level || GameBridge.Authority) return;
            switch (kind)
            {
                case 0:
                    // The length selects the layout: 11 adds the spawn flag, 14 attack data, 17
                    // jump and pause, 20 pursuit and lure, and 24 clock, incarnation, health and
                    // stopped.
                    if ((packet.Length is not (10 or 11 or 14 or 17 or 20 or 24)) || packet[3] is not int sourceActor || packet[4] is not float x || packet[5] is not float y || packet[6] is not float z || packet[7] is not float yaw || packet[8] is not int state || packet[9] is not int remoteSequence || state is < 0 or > (int)MimicState.Jump || !GameBridge.Finite(yaw)) return;
                    if (packet.Length >= 11 && packet[10] is not bool) return;
                    var spawn = packet.Length >= 11 && (bool)packet[10];
                    var target = -1;
                    // These defaults stand in for fields that a shorter packet does not carry.
                    float attackElapsed = 0, jumpElapsed = -1f;
                    int attackSerial = 0, jumpSerial = 0;
                    if (packet.Length >= 14)
                    {
                        // The attack target may be -1 for none, the elapsed time must lie within
                        // one bite cycle, and the serial must not be negative.
                        if (packet[11] is not int target0 || target0 < -1 || packet[12] is not float elapsed0
                            || !GameBridge.Finite(elapsed0) || elapsed0 < 0f || elapsed0 > BiteAttackCycle.Duration || packet[13] is not int serial0 || serial0 < 0) return;
                        target = target0; attackElapsed = elapsed0; attackSerial = serial0;
                    }
                    var paused = false;
                    if (packet.Length >= 17)
                    {
                        if (packet[14] is not float jump0
                            || !GameBridge.Finite(jump0) || jump0 < -1f || jump0 > MimicActor.JumpDuration
                            || packet[15] is not int jumpSerial0 || jumpSerial0 < 0
                            || packet[16] is not bool paused0) return;
                        jumpElapsed = jump0; jumpSerial = jumpSerial0; paused = paused0;
                    }
                    var pursuit = -1; var lure = -1f; var committed = false;
                    if (packet.Length >= 20)
                    {
                        // A lure of -1 means none; a committed pursuit needs a lure of at least 0,
                        // and no pursuit target allows neither a lure nor a commitment.
                        if (packet[17] is not int pursuit0 || pursuit0 < -1 || packet[18] is not float lure0
                            || !GameBridge.Finite(lure0) || (lure0 < 0f && lure0 != -1f) || lure0 > MimicTargetPolicy.LureTimeoutSeconds
                            || packet[19] is not bool committed0 || (pursuit0 < 0 && (lure0 != -1f || committed0))
                            || (committed0 && lure0 < 0f)) return;
                        pursuit = pursuit0; lure = lure0; committed = committed0;
                    }
                    var incarnation = 0;
                    var hostTime = PhotonNetwork.Time;
                    var health = 90;
                    // Without the 24-element fields, the mimic counts as stopped when paused or
                    // while attacking, dwelling or jumping.
                    var stopped = paused || state is (int)MimicState.Attack or (int)MimicState.Dwell or (int)MimicState.Jump;
                    if (packet.Length == 24)
                    {
                        // A host clock more than 10 seconds from local Photon time is rejected as
                        // implausible.
                        if (packet[20] is not double remotePhotonClock || double.IsNaN(remotePhotonClock) || double.IsInfinity(remotePhotonClock)
                            || Math.Abs(remotePhotonClock - PhotonNetwork.Time) > 10
                            || packet[21] is not int remoteIncarnation || remoteIncarnation <= 0
                            || packet[22] is not int remoteHealth || remoteHealth is < 0 or > 90
                            || packet[23] is not bool remoteStopped) return;
                        hostTime = remotePhotonClock; incarnation = remoteIncarnation; health = remoteHealth; stopped = remoteStopped;
                    }
                    // An attack state must name a target.
                    if (state == (int)MimicState.Attack && target < 0) return;
                    var position = new Vector3(x, y, z);
                    // The position must be finite and within 10000 units of the origin (10000² =
                    // 1e8), and the sequence must be strictly newer.
                    if (!GameBridge.Finite(position) || position.sqrMagnitude > 100000000f || remoteSequence <= lastReceivedSequence) return;
                    lastReceivedSequence = remoteSequence;
                    // A different incarnation means a different mimic, so the current one is
                    // removed and recreated below.
                    if (director.Active && director.Active.Incarnation != incarnation) { pendingAttackVoice = null; director.RemoveActor(false); }
                    if (!director.Active) director.CreateActor(sourceActor, position, yaw, false, spawn, incarnation);
                    if (director.Active && director.Active.SourceActor != sourceActor)
                    {
                        var replacement = GameBridge.FindActor(sourceActor);
                        // If the disguise cannot be changed, break skips this update even though
                        // its sequence number has already been used.
                        if (replacement && director.Active.TryChangeDisguise(replacement)) pendingAttackVoice = null;
                        else break;
                    }
                    if (director.Active && director.Active.SourceActor == sourceActor)
                    {
                        director.Active.DirectTestSpawn = spawn; director.Active.ApplyRemote(position, yaw,
                            (MimicState)state, target, attackElapsed, attackSerial, jumpElapsed, jumpSerial, paused,
                            message.Sender, pursuit, lure, committed, hostTime, health, stopped);
                    }
                    break;
                case 1:
                    // A despawn also uses a sequence number, so older state packets cannot bring
                    // the mimic back.
                    if (packet.Length != 4 || packet[3] is not int removedSequence || removedSequence <= lastReceivedSequence) return;
                    lastReceivedSequence = removedSequence; pendingAttackVoice = null; director.RemoveActor(false);
                    break;
                case 3:
                    // The id must be empty or valid, and the level must be 0–4, matching the clamp
                    // applied by the sender.
                    if (packet.Length != 6 || packet[3] is not int speechActor || packet[4] is not string id || (id.Length > 0 && !VoiceWireFormat.IsCanonicalId(id)) || packet[5] is not int speechLevel || speechLevel is < 0 or > 4) return;
                    // Speech naming a phrase that has not yet been assembled is dropped.
                    if (id.Length > 0 && FindPhrase(speechActor, id) == null) return;
                    if (director.Active && director.Active.SourceActor == speechActor) director.Active.PlaySpeech(id, speechLevel);
                    break;
            }
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Ignored malformed mimic packet: " + exception.GetType().Name); }
    }

    private void ReceiveVoice(int authenticatedActor, object[] packet)
    {
        // Both the Photon sender and the current master are passed to TryReadChunk, and both the
        // sender and the recorded player must still be in the room.
        if (!sessionActive || !GameBridge.Multiplayer || PhotonNetwork.CurrentRoom == null
            || !VoiceWireFormat.TryReadChunk(packet, authenticatedActor, observedMasterActor, out var chunk)
            || PhotonNetwork.CurrentRoom.GetPlayer(authenticatedActor) == null
            || PhotonNetwork.CurrentRoom.GetPlayer(chunk.ActorNumber) == null) return;
        var packetKind = (int)packet[1];
        var key = chunk.ActorNumber + ":" + chunk.Id;
        // Once a phrase is known, further chunks for it are ignored.
        if (phrases.ContainsKey(key)) return;
        if (!incoming.TryGetValue(key, out var upload))
        {
            var relay = packetKind == VoiceWireFormat.RelayKind;
            // At most 24 uploads can be in progress; direct uploads from one actor can start at
            // most once every 8 seconds, while relays are exempt.
            if (incoming.Count >= 24 || (!relay && actorRateLimit.TryGetValue(chunk.ActorNumber, out var allowedAt)
                    && Time.unscaledTime - allowedAt < 8f)) return;
            if (!relay) actorRateLimit[chunk.ActorNumber] = Time.unscaledTime;
            upload = new Incoming { Chunks = new VoiceWireChunk[chunk.Total], Started = Time.unscaledTime };
            incoming[key] = upload;
        }
        // A chunk is ignored if its total disagrees with the first chunk or its part has already
        // arrived.
        if (upload.Chunks.Length != chunk.Total || upload.Chunks[chunk.Part] != null) return;
        upload.Chunks[chunk.Part] = chunk;
        if (++upload.Received != chunk.Total) return;
        // The entry is removed before assembly so that a failed assembly leaves nothing behind.
        incoming.Remove(key);
        if (!VoiceWireFormat.TryAssemble(upload.Chunks, out var phrase)) return;
        if (voice) voice.AcceptRemotePhrase(phrase.ActorNumber, phrase);
        Remember(phrase);
    }

    /// <summary>
    /// Chunks has one slot per part; Started is used for pruning and Received counts the filled
    /// slots.
    /// </summary>
    private sealed class Incoming { public VoiceWireChunk[] Chunks; public float Started; public int Received; }
    /// <summary>
    /// Holds an announced attack voice until the local mimic reaches the grab moment of the same
    /// attack.
    /// </summary>
    private sealed class PendingAttackVoice
    {
        public int SourceActor, Serial, AuthorityActor, Level, Scene;
        public string PhraseId;
        public float ExpiresAt;
    }
}
