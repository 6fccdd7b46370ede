/*
 * Drives a networked enemy that takes on another player's look and voice. It walks the navmesh
 * toward a chosen player, speaks lure phrases to draw that player away from the others, then winds
 * up, chases and bites. On the authority client, Update runs mannerisms, the TickBrain state
 * machine and turning. FixedUpdate then moves the kinematic body through the collision motor and
 * writes the result back into the agent, because the agent neither moves nor rotates the transform
 * itself. Other clients take state through ApplyRemote and replay position from a snapshot
 * interpolator. Every client derives jump pose, attack pose, victim grab lock and mouth amplitude
 * from that shared state each frame.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace FalseFriend;
/// <summary>
/// Update dereferences Visual, which only exists after Initialize has run.
/// </summary>
public sealed class MimicActor : MonoBehaviour
{
 /// <summary>
 /// Used only without authority: ApplyRemote pushes poses in, Update samples them at
 /// PhotonNetwork.Time, and TransferAuthority clears them.
 /// </summary>
 private readonly MimicSnapshotInterpolator snapshots = new();
 /// <summary>
 /// Fed every half second from TickBrain with reachability and how far the body moved; a positive
 /// result makes the mimic drop its current target.
 /// </summary>
 private readonly MimicTargetRecovery targetRecovery = new();
 /// <summary>
 /// Maps actor number to the Time.time until which NearestEligible skips that player. Entries are
 /// never removed; they simply stop matching once the time passes.
 /// </summary>
 private readonly System.Collections.Generic.Dictionary<int,float> blockedTargets = new();
 /// <summary>
 /// Scratch path shared by CanReach and TickIdlePatrol, so those queries allocate nothing.
 /// </summary>
 private readonly NavMeshPath recoveryPath = new();
 /// <summary>
 /// lastAttackAudioSerial and attackAudioAuthority together stop an attack recording from
 /// replaying, and lastAttackVoiceRequest records which attackSerial has already asked for one.
 /// JumpDuration is the jump window in seconds used by JumpElapsed.
 /// </summary>
 private int lastAttackAudioSerial = -1; private int lastAttackVoiceRequest = -1; internal const float JumpDuration = .7f;
 private NavMeshAgent agent; private Rigidbody body; private CapsuleCollider capsule; private MimicCollisionMotor motor; private MimicGrabInteraction grabInteraction;
 private float nextRecoveryCheck; private float nextTargetSearch; private float nextIdleWalk; private Vector3 recoveryPosition; private bool idlePatrolling; private bool wasHeld;
 private PlayerAvatar target; internal int SourceActor; internal MimicState State; internal bool Authority; internal MimicDirector Director; internal DisguiseVisual Visual; internal bool DirectTestSpawn; internal int Incarnation;
 private AudioSource voiceSource; private AudioClip ownedClip; private AudioSource attackVoiceSource; private AudioClip attackVoiceClip; private int attackAudioAuthority; private GameObject robotVoiceObject; private TTSVoice robotVoice; private AudioSource robotSource;
 private float nextSpeech; private float stateTime; private float nextDecision; private readonly BiteAttackCycle bite = new(); private int attackSerial;
 /// <summary>
 /// The *ReceivedAt fields hold local Time.time at the last message, so remote elapsed values can
 /// be advanced between messages.
 /// </summary>
 private float remoteAttackElapsed, remoteAttackReceivedAt, remoteStateReceivedAt; private int remoteAuthorityActor; private readonly MimicTargetPolicy targetPolicy = new();
 private readonly DisguiseIdentityPolicy identityPolicy = new(); private readonly DisguiseWitnessGuard disguiseWitnesses = new();
 private MimicMannerisms mannerisms; private MannerismFrame mannerismFrame; private bool mannerismPaused, remotePaused;
 /// <summary>
 /// faceRequested is cleared at the start of each authority frame and set by Face, so a facing
 /// request lasts only the frame that made it.
 /// </summary>
 private bool faceRequested; private Vector3 facePoint; private float remoteJumpReceivedAt; private int jumpSerial, lastJumpSound; private bool wasJumping;
 private float lastImpact, lostSight, nextDoor, nextSourceRefresh, nextNavigationRetry; private Vector3 lureStart;
 private Vector3 remotePosition; private float remoteYaw; private Vector3 previousPosition;
 private const float AttackStartRange = 1.25f;
 private const float StunSeconds = 1.8f;
 /// <summary>
 /// A running bite stays valid out to 1.8 m, wider than the 1.25 m needed to start one.
 /// jumpStartedAt of -100 makes JumpElapsed fall outside the jump window before any jump.
 /// </summary>
 private const float BiteContactRange = 1.8f; private int remoteAttackTarget = -1; private float jumpStartedAt = -100f, remoteJumpElapsed = -1f;
 /// <summary>
 /// Only an index into this array goes over the network; PlaySpeech speaks the same entry through
 /// the robot voice when no recording applies.
 /// </summary>
 private static readonly string[] Lures = { "Come this way", "Over here", "Follow me", "I found something", "This way" };
 /// <summary>
 /// With authority this reports the bite's target only while the bite is active; without it, it
 /// reports the last value received.
 /// </summary>
 internal int AttackTargetActor => Authority ? bite.Active ? bite.TargetActor : -1 : remoteAttackTarget;
 internal int AttackSerial => attackSerial;
 internal int PursuitTargetActor => targetPolicy.TargetActor;
 internal bool PersistentPursuit => targetPolicy.PursuitCommitted;
 internal float LureElapsed => targetPolicy.LureElapsed(Time.time);
 internal int Health => health; private int health = 90;
 internal Vector3 AuthoritativePosition => body ? body.position : transform.position;
 internal Quaternion AuthoritativeRotation => body ? body.rotation : transform.rotation;
 /// <summary>
 /// Reports whether the mimic is effectively standing still. NavigationReady is checked before any
 /// agent member is read, so a missing or disabled agent returns true without touching it. Arriving
 /// within stopping distance plus 5 cm also counts as stopped.
 /// </summary>
 internal bool NetworkStopped => State is MimicState.Attack or MimicState.Stunned or MimicState.Grabbed || mannerismPaused || !NavigationReady || agent.isStopped || !agent.hasPath || agent.remainingDistance <= agent.stoppingDistance + .05f;
 internal int JumpSerial => jumpSerial;
 internal bool MannerismPaused => Authority ? mannerismPaused : remotePaused;
 /// <summary>
 /// Returns -1 when not disguised or outside the jump window. A remote client adds the local time
 /// since receipt to the received age: an age of .2 received at t=10 gives .5 at t=10.3, and at
 /// t=10.6 it would be .8, past .7, so -1.
 /// </summary>
 internal float JumpElapsed { get { if (!Disguised) return -1f; float elapsed = Authority ? Time.time - jumpStartedAt : remoteJumpElapsed < 0 ? -1f : remoteJumpElapsed + Time.time - remoteJumpReceivedAt; return elapsed >= 0 && elapsed < JumpDuration ? elapsed : -1f; } }
 private bool Disguised => State is MimicState.Approach or MimicState.Lure;
 /// <summary>
 /// Clamped to the bite cycle length, and zero in every state except Attack.
 /// </summary>
 internal float AttackElapsed => State != MimicState.Attack ? 0f : Authority ? Mathf.Clamp(Time.time - bite.StartedAt, 0, BiteAttackCycle.Duration) : Mathf.Clamp(remoteAttackElapsed + Time.time - remoteAttackReceivedAt, 0, BiteAttackCycle.Duration);
 /// <summary>
 /// A pose value of -1 turns the attack pose off. The point one metre ahead is only a filler look
 /// target.
 /// </summary>
 private void ClearAttackPose() { if (bite.Active) bite.Cancel(Time.time); VictimGrabLock.Release(this); remoteAttackTarget = -1; if (Visual) Visual.SetAttackPose(-1, transform.position + transform.forward); }
 /// <summary>
 /// The Unity null check comes first, so a destroyed or missing avatar is never eligible.
 /// Eligibility also depends on SourceActor, so changing disguise can change it.
 /// </summary>
 private bool EligibleTarget(PlayerAvatar candidate) => candidate && MimicTargetPolicy.CanTarget(SourceActor,GameBridge.Actor(candidate),GameBridge.SoloLobby,GameBridge.Alive(candidate));
 /// <summary>
 /// Setting nextTargetSearch to 0 makes the next TickBrain search at once.
 /// </summary>
 internal void ResetLurePolicy() { target=null; targetPolicy.Reset(); targetRecovery.Reset(); nextTargetSearch=0; lureStart=Vector3.zero; }
 /// <summary>
 /// Returns true without changes when asked to wear the current source, and false for a missing
 /// avatar, a missing Visual or a negative actor number.
 /// </summary>
 internal bool TryChangeDisguise(PlayerAvatar source) { if (!source || !Visual) return false; int actor=GameBridge.Actor(source); if (actor < 0) return false; if (actor == SourceActor) return true;
  // If the new source cannot be bound or has no visible model, the previous source is rebound so
  // the mimic never ends up invisible.
  var previous=Visual.Source; if (!Visual.Bind(source) || !Visual.HasVisibleModel) { if (previous) Visual.Bind(previous); return false; }
  // Identity tracking and witnesses restart for the new source, any bite stops, and the current
  // target survives only if it is still eligible under the new SourceActor. Committed pursuit
  // resumes as Chase; otherwise the mimic goes back to Approach.
  SourceActor=actor; identityPolicy.Bind(GameBridge.Dead(source)); disguiseWitnesses.Reset(); bite.Cancel(Time.time); VictimGrabLock.Release(this); if (!EligibleTarget(target)) ResetLurePolicy(); SetState(targetPolicy.PursuitCommitted ? MimicState.Chase : MimicState.Approach);
  // Each source is cleared and rebuilt for the new donor, so no clip recorded from the old one can
  // keep playing.
  if (voiceSource) { voiceSource.Stop(); voiceSource.clip=null; ConfigureAudio(voiceSource, source); }
  if (attackVoiceSource) { attackVoiceSource.Stop(); attackVoiceSource.clip=null; ConfigureAudio(attackVoiceSource, source); AttackVoiceEffects.Configure(attackVoiceSource); MimicVoiceProximity.Configure(attackVoiceSource,source,false,.75f); }
  // Clips made with AudioClip.Create are Unity objects and stay alive until destroyed.
  if (ownedClip) Destroy(ownedClip); if (attackVoiceClip) Destroy(attackVoiceClip); ownedClip=attackVoiceClip=null;
  // Dropping the robot voice makes the next SpeakRobot rebuild it from the new source's TTS
  // prefab; the next line of speech is pushed 1 to 3 s out.
  if (robotVoice) robotVoice.StopAndClearVoice(); if (robotVoiceObject) Destroy(robotVoiceObject); robotVoiceObject=null; robotVoice=null; robotSource=null; nextSpeech=Time.time+UnityEngine.Random.Range(1f,3f);
  return true; }
 /// <summary>
 /// Returns false when the disguise has no visible model, or when an authority spawn finds no
 /// navmesh; a test spawn skips the navmesh requirement. On false the components added so far
 /// remain on the object.
 /// </summary>
 internal bool Initialize(MimicDirector director, PlayerAvatar source, bool authority, bool directTestSpawn = false)
 {
  // The mannerism seed mixes the tick count with the instance id, so two mimics spawned together
  // still get different mannerism sequences.
  Director = director; SourceActor = GameBridge.Actor(source); identityPolicy.Bind(GameBridge.Dead(source)); Authority = authority; DirectTestSpawn = directTestSpawn; mannerisms = new MimicMannerisms(System.Environment.TickCount ^ GetInstanceID());
  // Visual is added before the check, so it exists even when Initialize returns false.
  State = MimicState.Approach; Visual = gameObject.AddComponent<DisguiseVisual>(); if (!Visual.Bind(source) || !Visual.HasVisibleModel) { Plugin.Log.LogWarning("Disguise has no visible model; refusing to spawn an invisible enemy."); return false; }
  Plugin.Log.LogInfo(Visual.UsesNativeGait ? "Mimic uses native player walking/sprint clips." : "Mimic uses procedural leg fallback; native player clips were unavailable.");
  int enemyLayer = LayerMask.NameToLayer("Enemy"); if (enemyLayer >= 0) gameObject.layer = enemyLayer;
  // Kinematic and without gravity: all movement comes from MimicCollisionMotor or from remote
  // snapshots.
  body = gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
  // Capsule height and radius match the agent's 1.6 m and .35 m set in TryAttachNavigation.
  capsule = gameObject.AddComponent<CapsuleCollider>(); capsule.center = Vector3.up * .8f; capsule.height = 1.6f; capsule.radius = .35f;
  motor = gameObject.AddComponent<MimicCollisionMotor>(); motor.Initialize(body, capsule);
  // Remote clients write body.position straight from snapshots, so interpolation is turned off for
  // them.
  if (!authority) body.interpolation = RigidbodyInterpolation.None;
  // Test spawns sample the navmesh within .35 m instead of 1 m and carry on without one.
  // FixedUpdate then only falls, and TickBrain keeps retrying the attachment.
  if (authority && !TryAttachNavigation(directTestSpawn ? .35f : 1) && !directTestSpawn) return false;
  // The normal and attack voices both sit 1.2 m up. The attack voice also gets AttackVoiceEffects
  // and a proximity factor of .75 instead of 1.
  var voiceObject = new GameObject("Mimic Voice"); voiceObject.transform.SetParent(transform, false); voiceObject.transform.localPosition = Vector3.up * 1.2f; voiceSource = voiceObject.AddComponent<AudioSource>(); ConfigureAudio(voiceSource, source);
  var attackVoice = new GameObject("Mimic Reverberating Attack Voice"); attackVoice.transform.SetParent(transform, false); attackVoice.transform.localPosition = Vector3.up * 1.2f; attackVoiceSource = attackVoice.AddComponent<AudioSource>(); ConfigureAudio(attackVoiceSource, source); AttackVoiceEffects.Configure(attackVoiceSource); MimicVoiceProximity.Configure(attackVoiceSource, source, false, .75f);
  // The first lure line is spoken 3 to 6 s after spawn.
  remotePosition = previousPosition = transform.position; remoteYaw = transform.eulerAngles.y; nextSpeech = Time.time + UnityEngine.Random.Range(3f, 6f); recoveryPosition = transform.position;
  grabInteraction = gameObject.AddComponent<MimicGrabInteraction>();
  // Grab holds from the local MimicGrabInteraction go out through the network layer.
  grabInteraction.Initialize(this, (serial, held, grip, pull) => Director.Network.SendGrabHold(this,serial,held,grip,pull));
  return true;
 }
 private static void ConfigureAudio(AudioSource audio,PlayerAvatar donor,bool textToSpeech=false)=>MimicVoiceProximity.Configure(audio,donor,textToSpeech,1);
 private void Update()
 {
  // Outside an expedition the frame stops here: the attack pose is cleared, the agent halted, and
  // no visuals or audio levels update.
  if (!GameBridge.InExpedition) { ClearAttackPose(); if (NavigationReady) agent.isStopped = true; return; }
  // Authority follows GameBridge each frame, and a change triggers a full handover.
  if (Authority != GameBridge.Authority) TransferAuthority(GameBridge.Authority);
  // The source player is looked up at most once per second.
  if (Time.time >= nextSourceRefresh) {
   nextSourceRefresh = Time.time + 1;
   // If the source player can no longer be found, death tracking falls back to the avatar the
   // visual is still bound to.
   var fresh = GameBridge.FindActor(SourceActor); var worn=fresh?fresh:Visual.Source;
   if (worn) identityPolicy.Observe(GameBridge.Dead(worn));
   if (fresh && fresh != Visual.Source) Visual.Bind(fresh);
   // A replacement disguise is tried only by the authority, only while disguised, and only when
   // both the identity policy and the witness guard allow it at this place and time; a successful
   // swap is broadcast.
   if (Authority && identityPolicy.ReplacementAllowed && Disguised && disguiseWitnesses.CanChange(transform.position, Time.time)) {
    var replacement = Director.ChooseReplacement(SourceActor);
    if (replacement && TryChangeDisguise(replacement)) Director.Network.SendState(this,true);
   }
  } stateTime += Time.deltaTime;
  if (Authority) {
   faceRequested=false;
   // While the host holds the mimic it is Grabbed and its agent is disabled, so NavigationReady is
   // false and TickBrain must reattach it later.
   bool held=grabInteraction && grabInteraction.HostHeld;
   if (held) { if (State != MimicState.Grabbed) SetState(MimicState.Grabbed); if (NavigationReady) { agent.isStopped=true; agent.enabled=false; } }
   else if (wasHeld) { nextNavigationRetry=0f; targetRecovery.Reset(); recoveryPosition=AuthoritativePosition; SetState(MimicState.Stunned); stateTime=.8f; }
   wasHeld=held;
   // TickBrain is skipped while held, but turning still runs.
   TickMannerisms(); if (!held) TickBrain(); TickTurning();
   // Doors are nudged every .4 s, and only with working navigation.
   if (NavigationReady && Time.time >= nextDoor) { nextDoor = Time.time + .4f; NudgeDoors(); }
  } else { if (snapshots.TrySample(PhotonNetwork.Time, out var pose)) { var p=new Vector3(pose.X,pose.Y,pose.Z); var r=Quaternion.Euler(0,pose.Yaw,0); if (body) { body.position=p; body.rotation=r; } else transform.SetPositionAndRotation(p,r); } }
  // Velocity comes from per-frame displacement, so it works on both authority and remote clients.
  // deltaTime is floored at 1 ms to avoid dividing by zero.
  var velocity = (transform.position - previousPosition) / Mathf.Max(Time.deltaTime, .001f); previousPosition = transform.position;
  // Grabbed and Stunned show no walking motion; the flag is true for Chase, Windup and Attack.
  Visual.SetMotion(State is MimicState.Grabbed or MimicState.Stunned ? Vector3.zero : velocity, State is MimicState.Chase or MimicState.Windup or MimicState.Attack);
  UpdateJumpPose();
  UpdateAttackPoseAndGrab();
  // Mouth amplitude is the RMS of 64 output samples times 9, clamped to 1. An RMS of .05 gives
  // .45, and anything at or above about .111 gives 1. Sources are checked in the order attack
  // voice, normal voice, robot voice.
  float level=0f;
  if (attackVoiceSource && attackVoiceSource.isPlaying) {
   attackVoiceSource.GetOutputData(outputSamples,0);
   foreach(float value in outputSamples) level += value * value;
   level=Mathf.Clamp01(Mathf.Sqrt(level/outputSamples.Length)*9);
  } else if (voiceSource && voiceSource.isPlaying) {
   voiceSource.GetOutputData(outputSamples,0);
   foreach(float value in outputSamples) level += value * value;
   level=Mathf.Clamp01(Mathf.Sqrt(level/outputSamples.Length)*9);
  } else if (robotSource && robotSource.isPlaying) {
   robotSource.GetOutputData(outputSamples,0);
   foreach(float value in outputSamples) level += value * value;
   level=Mathf.Clamp01(Mathf.Sqrt(level/outputSamples.Length)*9);
  }
  Visual.SetSpeechAmplitude(level);
 }
 /// <summary>
 /// Its length of 64 fixes how many samples GetOutputData reads for the level.
 /// </summary>
 private readonly float[] outputSamples = new float[64];
 private void FixedUpdate()
 {
  // Only the authority simulates physical movement.
  if (!Authority||!motor||!body||!GameBridge.InExpedition) return;
  // A player's hold overrides navigation completely for that step.
  if (grabInteraction && grabInteraction.TryGetHoldMotion(Time.fixedDeltaTime,out var holdTarget)) { motor.Move(holdTarget,Time.fixedDeltaTime,true); return; }
  // Without navigation the body just falls under the motor.
  if (!NavigationReady) { motor.Fall(Time.fixedDeltaTime); return; }
  Vector3 desired = body.position;
  // Moves horizontally by the agent's desired velocity for one step, then snaps to the navmesh
  // within .45 m. Height moves toward the navmesh by at most .3 m per step. With no navmesh nearby
  // the body stays put.
  if (!agent.isStopped && agent.hasPath) { Vector3 move=agent.desiredVelocity*Time.fixedDeltaTime; move.y=0; desired+=move; if (NavMesh.SamplePosition(desired,out var sample,.45f,NavMesh.AllAreas)) { desired=sample.position; desired.y=Mathf.MoveTowards(body.position.y,sample.position.y,.3f); } else desired=body.position; }
  // updatePosition is false, so the agent learns where the body actually ended up only through
  // nextPosition; without this its path would drift from the body.
  Vector3 moved=motor.Move(desired,Time.fixedDeltaTime,true); agent.nextPosition=moved;
 }
 /// <summary>
 /// Only the authority accepts holds from other clients.
 /// </summary>
 internal bool ReceiveGrabHold(int sender,int serial,bool held,Vector3 grip,Vector3 pull)=>Authority&&grabInteraction&&grabInteraction.ReceiveHold(sender,serial,held,grip,pull);
 private void TickBrain()
 {
  // With no valid target, a search runs at most every .5 s. With none found the mimic resets its
  // policy, sits in Approach and patrols. A new target restarts decisions in Approach, unless the
  // mimic is stunned.
  if (!EligibleTarget(target)) { ClearAttackPose(); target=null; if (Time.time>=nextTargetSearch) { nextTargetSearch=Time.time+.5f; target=NearestEligible(); targetPolicy.SelectTarget(target?GameBridge.Actor(target):-1); targetRecovery.Reset(); recoveryPosition=AuthoritativePosition; } if (!target) { targetPolicy.Reset(); SetState(MimicState.Approach); TickIdlePatrol(); return; } idlePatrolling=false; nextDecision=0; if (State!=MimicState.Stunned) SetState(MimicState.Approach); }
  else targetPolicy.SelectTarget(GameBridge.Actor(target));
  // When the policy's timeout fires, pursuit turns into a chase, broadcast at once, except while
  // attacking, stunned or already chasing.
  if (targetPolicy.UpdateTimeout(Time.time) && State is not MimicState.Attack and not MimicState.Stunned and not MimicState.Chase) { SetState(MimicState.Chase); Director.Network.SendState(this, true); }
  if (State == MimicState.Attack) { TickBiteAttack(); return; }
  // Without navigation, reattachment is tried every .25 s. Meanwhile the mimic faces its target
  // and keeps speaking lure lines every 8 to 13 s, but does not move.
  if (!NavigationReady) { if (Time.time>=nextNavigationRetry) { nextNavigationRetry=Time.time+.25f; TryAttachNavigation(.4f); } if (!NavigationReady) { if (target) Face(GameBridge.Position(target)); if (Time.time>=nextSpeech) { nextSpeech=Time.time+UnityEngine.Random.Range(8f,13f); targetPolicy.BeginLure(Time.time); Director.Network.SendSpeech(this,UnityEngine.Random.Range(0,Lures.Length),UnityEngine.Random.value<.55f); } return; } }
  // Every .5 s, movement since the last check and reachability go to the recovery tracker. If it
  // gives up, the target is blocked for 10 s, the path is cleared, a new search runs on the next
  // tick, and the reset is broadcast.
  if (Time.time>=nextRecoveryCheck&&EligibleTarget(target)) { nextRecoveryCheck=Time.time+.5f; bool moving=(State is MimicState.Approach or MimicState.Lure or MimicState.Chase)&&!mannerismPaused&&!agent.isStopped&&agent.hasPath&&!agent.pathPending&&agent.remainingDistance>agent.stoppingDistance+.1f; float movedDistance=Vector3.Distance(AuthoritativePosition,recoveryPosition); recoveryPosition=AuthoritativePosition; if (targetRecovery.Observe(Time.time,GameBridge.Actor(target),CanReach(target),moving,movedDistance)) { blockedTargets[GameBridge.Actor(target)]=Time.time+10; ResetLurePolicy(); ClearAttackPose(); if (NavigationReady) { agent.isStopped=true; agent.ResetPath(); } SetState(MimicState.Approach); nextTargetSearch=0; Director.Network.SendState(this,true); return; } }
  // A stun lasts until stateTime passes StunSeconds, then the mimic chases.
  if (State==MimicState.Stunned) { agent.isStopped=true; if (stateTime>StunSeconds) SetState(MimicState.Chase); return; }
  // Line of sight runs from 1.15 m above the mimic to .8 m above the target. Chase uses 4.3 m/s
  // with a 1.05 m stopping distance; other states use 2.6 m/s and .2 m.
  var targetPosition=GameBridge.Position(target); float distance=Vector3.Distance(transform.position,targetPosition); bool sees=GameBridge.Visible(transform.position+Vector3.up*1.15f,targetPosition+Vector3.up*.8f); agent.isStopped=false; agent.speed=State==MimicState.Chase?4.3f:2.6f; agent.stoppingDistance=State==MimicState.Chase?1.05f:.2f;
  // Within 18 m in Approach or Lure, a random lure line is sent every 8 to 13 s, with its flag
  // true 55% of the time.
  if ((State==MimicState.Approach||State==MimicState.Lure)&&Time.time>=nextSpeech&&distance<18) { nextSpeech=Time.time+UnityEngine.Random.Range(8f,13f); targetPolicy.BeginLure(Time.time); Director.Network.SendSpeech(this,UnityEngine.Random.Range(0,Lures.Length),UnityEngine.Random.value<.55f); }
  // A mannerism pause halts movement only while disguised, and the mimic keeps facing its target.
  if (Disguised&&mannerismPaused) { agent.isStopped=true; Face(targetPosition); return; }
  switch(State)
  {
   case MimicState.Approach:
    // Within 10 m and in sight, Approach turns into Lure. lureStart records where the target
    // stood, so it can be measured how far they follow; otherwise the path is renewed every .7 s.
    if (distance<10 && sees) {lureStart=targetPosition;SetState(MimicState.Lure);PickLureDestination();}
    else { if (Time.time>=nextDecision) { nextDecision=Time.time+.7f; MoveTo(targetPosition); } }
    break;
   case MimicState.Lure:
    // If the target drifts past 13 m the mimic waits and faces them, giving up after 16 s in Lure.
    // Otherwise it picks a new spot when within 1 m of the current one, or every 3 s.
    if (distance>13) { agent.isStopped=true; Face(targetPosition); if (stateTime>16) SetState(MimicState.Approach); }
    else if (agent.remainingDistance<1f||Time.time>=nextDecision) { nextDecision=Time.time+3; PickLureDestination(); }
    // A lure succeeds after at least 7 s in Lure once the target has moved over 6.5 m from
    // lureStart, has no other living player within 12 m, and is within 6.5 m and in sight. For
    // example, a target that followed 8 m and stands 5 m away alone starts the windup.
    if (stateTime>7&&Vector3.Distance(targetPosition,lureStart)>6.5f&&IsIsolated(target)&&distance<6.5f&&sees) { targetPolicy.LureSucceeded(); SetState(MimicState.Windup);}
    // Lure is abandoned after 38 s whatever else happens.
    if (stateTime>38) SetState(MimicState.Approach);
    break;
   case MimicState.Windup:
    // Windup holds still and faces the target for 1.1 s before the chase.
    agent.isStopped=true; Face(targetPosition); if (stateTime>=1.1f) SetState(MimicState.Chase);
    break;
   case MimicState.Chase:
    if (Time.time>=nextDecision) { nextDecision=Time.time+.25f; MoveTo(targetPosition); }
    lostSight=sees?0:lostSight+Time.deltaTime;
    // A bite starts within 1.25 m with sight, if BiteAttackCycle accepts it. attackSerial goes up
    // so peers can tell bites apart, ordinary speech is cut off, and the state is broadcast.
    if (distance<=AttackStartRange && sees && bite.TryStart(Time.time,GameBridge.Actor(target))) { attackSerial++; lastAttackVoiceRequest=-1; SetState(MimicState.Attack); if (NavigationReady) agent.isStopped=true; if (voiceSource) voiceSource.Stop(); if (robotVoice) robotVoice.StopAndClearVoice(); Director.Network.SendState(this,true); }
    // An uncommitted chase gives up after 7 s without sight or beyond 24 m; a committed one never
    // does here.
    if (!targetPolicy.PursuitCommitted&&(lostSight>7||distance>24)) SetState(MimicState.Approach);
    break;
  }
 }
 /// <summary>
 /// Setting the current state does nothing, so timers keep running. Leaving Attack cancels the bite
 /// and pose, and leaving the disguised states ends any jump or pause. Entering Lure starts the
 /// lure timer and brings the next speech within 1 s.
 /// </summary>
 private void SetState(MimicState state){ if (State==state) return; if (state!=MimicState.Attack&&bite.Active) bite.Cancel(Time.time); if (state!=MimicState.Attack) ClearAttackPose(); if (state!=MimicState.Approach&&state!=MimicState.Lure) {jumpStartedAt=-100;mannerismPaused=false;} State=state;stateTime=0;nextDecision=0;lostSight=0; if (state==MimicState.Lure) { targetPolicy.BeginLure(Time.time); nextSpeech=Mathf.Min(nextSpeech,Time.time+1); } Plugin.Log.LogDebug("Mimic state: "+state);}
 private void TickBiteAttack()
 {
  var player=GameBridge.FindActor(bite.TargetActor);
  // The bite stays valid only while the victim is eligible, within 1.8 m and in sight from 1.15 m
  // up to 1 m above them.
  bool valid=EligibleTarget(player)&&Vector3.Distance(transform.position,GameBridge.Position(player))<=BiteContactRange&&GameBridge.Visible(transform.position+Vector3.up*1.15f,GameBridge.Position(player)+Vector3.up);
  if (NavigationReady) agent.isStopped=true; if (player) Face(GameBridge.Position(player));
  var result=bite.Tick(Time.time,valid);
  // Past GrabAt, the attack voice is requested once per attackSerial. The request counts as made
  // only if SendAttackVoice returns true, so a failed send is retried on the next frame.
  if (valid&&Time.time-bite.StartedAt>=BiteAttackCycle.GrabAt&&!result.Cancelled&&lastAttackVoiceRequest!=attackSerial&&Director.Network.SendAttackVoice(this,attackSerial)) lastAttackVoiceRequest=attackSerial;
  // Damage is applied only when the cycle says it is due and the bite is still valid.
  if (result.DamageDue&valid) GameBridge.Hurt(player,GameBridge.BiteDamage(player),GameBridge.Position(player));
  // When the bite ends, the mimic keeps chasing the same victim if they are still eligible,
  // otherwise it returns to Approach; either way the result is broadcast.
  if (result.Finished||result.Cancelled||!bite.Active) { target=EligibleTarget(player)?player:null; targetPolicy.SelectTarget(target?GameBridge.Actor(target):-1); SetState(target?MimicState.Chase:MimicState.Approach); Director.Network.SendState(this,true);} }
 /// <summary>
 /// Runs on every client, so remote copies show the bite and hold the victim too.
 /// </summary>
 private void UpdateAttackPoseAndGrab()
 {
  var victim=State==MimicState.Attack?GameBridge.FindActor(AttackTargetActor):null;
  float elapsed=AttackElapsed;
  // A remote client stops posing once no state has arrived for .35 s, so a lost message cannot
  // freeze the pose.
  bool stateFresh=Authority||Time.time-remoteStateReceivedAt<=.35f;
  bool pose=State==MimicState.Attack&&EligibleTarget(victim)&&elapsed<BiteAttackCycle.Duration&&stateFresh;
  var biter=Authority?AuthoritativePosition:remotePosition;
  Visual.SetAttackPose(pose?elapsed/BiteAttackCycle.Duration:-1,victim?GameBridge.Position(victim):transform.position+transform.forward);
  // The victim lock holds only between GrabAt and ReleaseAt, and only with a local
  // PlayerController, the biter within 1.8 m and the victim in sight. Each refresh passes the time
  // left until ReleaseAt.
  if (!pose||elapsed<BiteAttackCycle.GrabAt||elapsed>=BiteAttackCycle.ReleaseAt||!PlayerController.instance||Vector3.Distance(biter,GameBridge.Position(victim))>BiteContactRange||!GameBridge.Visible(biter+Vector3.up*1.15f,GameBridge.Position(victim)+Vector3.up)) VictimGrabLock.Release(this);
  else VictimGrabLock.Refresh(this,victim,GameBridge.Position(victim),BiteAttackCycle.ReleaseAt-elapsed);
 }
 private PlayerAvatar NearestEligible()
 {
  PlayerAvatar best=null; float bestDistance=float.MaxValue;
  // Skips ineligible players, players blocked until a later time, and, when navigation works,
  // players with no complete path; the closest remaining player by squared distance wins, or null
  // if there is none.
  foreach(var player in GameBridge.Players) if (!EligibleTarget(player)) continue; else if (blockedTargets.TryGetValue(GameBridge.Actor(player), out float until) && Time.time<until) continue; else if (NavigationReady && !CanReach(player)) continue; else { float d=(GameBridge.Position(player)-transform.position).sqrMagnitude; if (d<bestDistance) {best=player;bestDistance=d;} }
  return best;
 }
 private bool CanReach(PlayerAvatar player)
 {
  // Reachability is always false without working navigation.
  if (!EligibleTarget(player) || !NavigationReady) return false;
  Vector3 destination=GameBridge.Position(player);
  // A target already within bite start range and in sight counts as reachable without a path.
  if (Vector3.Distance(AuthoritativePosition,destination)<=AttackStartRange && GameBridge.Visible(AuthoritativePosition+Vector3.up,destination+Vector3.up)) return true;
  // The target must stand within 2 m of the navmesh and within 1.2 m of it vertically.
  if (!NavMesh.SamplePosition(destination,out var sample,2f,NavMesh.AllAreas) || Mathf.Abs(destination.y-sample.position.y)>1.2f) return false;
  // A partial path counts as unreachable.
  return NavMesh.CalculatePath(AuthoritativePosition,sample.position,NavMesh.AllAreas,recoveryPath) && recoveryPath.status==NavMeshPathStatus.PathComplete;
 }
 private void TickIdlePatrol()
 {
  if (!NavigationReady) { if (Time.time>=nextNavigationRetry) { nextNavigationRetry=Time.time+.25f; TryAttachNavigation(.4f); } return; }
  // Entering patrol clears the chase path and lets the first walk start at once.
  if (!idlePatrolling) { idlePatrolling=true; agent.ResetPath(); nextIdleWalk=0; }
  // Patrol walks at 1.7 m/s and stands still while a mannerism pause lasts.
  agent.speed=1.7f; agent.stoppingDistance=.25f; agent.isStopped=mannerismPaused;
  if (Time.time<nextIdleWalk) return;
  nextIdleWalk=Time.time+UnityEngine.Random.Range(4f,7f);
  // Tries up to 8 random points within 5 m, snapped to the navmesh within 1 m and needing a
  // complete path. If none work, the mimic waits for the next 4 to 7 s window.
  for (int attempt=0;attempt<8;attempt++) { var offset=UnityEngine.Random.insideUnitCircle*5; if (NavMesh.SamplePosition(AuthoritativePosition+new Vector3(offset.x,0,offset.y),out var hit,1,NavMesh.AllAreas) && NavMesh.CalculatePath(AuthoritativePosition,hit.position,NavMesh.AllAreas,recoveryPath) && recoveryPath.status==NavMeshPathStatus.PathComplete) { agent.SetDestination(hit.position); return; } }
 }
 /// <summary>
 /// The victim is isolated when no other living player stands within 12 m of them.
 /// </summary>
 private static bool IsIsolated(PlayerAvatar victim) { foreach (var other in GameBridge.Players) if (other != victim && GameBridge.Alive(other) && Vector3.Distance(GameBridge.Position(other), GameBridge.Position(victim)) < 12) return false; return true; }
 private void PickLureDestination()
 {
  if (!target) return;
  // If no candidate qualifies, best stays at the mimic's own position and is not used.
  Vector3 victim=GameBridge.Position(target), best=transform.position; float bestScore=float.NegativeInfinity;
  NavMeshPath path=new NavMeshPath();
  for(int i=0;i<24;i++)
  {
   // Each of 24 candidates lies 5 to 10 m from the mimic in a random direction.
   Vector2 direction=UnityEngine.Random.insideUnitCircle.normalized*UnityEngine.Random.Range(5f,10f);
   if (!NavMesh.SamplePosition(transform.position+new Vector3(direction.x,0,direction.y),out var hit,2.5f,NavMesh.AllAreas) || !NavMesh.CalculatePath(transform.position,hit.position,NavMesh.AllAreas,path) || path.status!=NavMeshPathStatus.PathComplete) continue;
   // A spot must be 5 to 13 m from the victim and within 2.5 m of their height.
   float fromVictim=Vector3.Distance(victim,hit.position); if (fromVictim<5||fromVictim>13||Mathf.Abs(hit.position.y-victim.y)>2.5f) continue;
   // Distance to the nearest other living player, capped at 14 m, so a spot with nobody nearby
   // scores as 14.
   float nearestOtherPlayer=14; foreach(var player in GameBridge.Players) if(player!=target&&GameBridge.Alive(player)) nearestOtherPlayer=Mathf.Min(nearestOtherPlayer,Vector3.Distance(GameBridge.Position(player),hit.position));
   // The score favours spots far from other players, away from where the lure began, and about 8 m
   // from the victim. With nobody near (14), 10 m from lureStart (+4) and exactly 8 m away (0), a
   // spot scores 18; at 11 m it scores 15.
   float score=nearestOtherPlayer+Vector3.Distance(lureStart,hit.position)*.4f-Mathf.Abs(fromVictim-8);
   if (score>bestScore) {bestScore=score;best=hit.position;}
  }
  // With no usable candidate the mimic stops instead of moving.
  if (bestScore>float.NegativeInfinity) MoveTo(best); else agent.isStopped=true;
 }
 /// <summary>
 /// Destinations more than 2 m from any navmesh are silently ignored, so the agent keeps its old
 /// path.
 /// </summary>
 private void MoveTo(Vector3 destination) { if (NavMesh.SamplePosition(destination,out var hit,2,NavMesh.AllAreas)) agent.SetDestination(hit.position); }
 /// <summary>
 /// Sets this frame's turn request for TickTurning and points the head 1.2 m above the point.
 /// </summary>
 private void Face(Vector3 point) { faceRequested=true; facePoint=point; if (Visual) Visual.SetLookDirection(point + Vector3.up * 1.2f);  }
 private void TickMannerisms()
 {
  // Moving means above .2 m/s (a squared speed of .04). A jump needs no link traversal, no jump in
  // progress and clear headroom.
  bool moving=NavigationReady&&agent.velocity.sqrMagnitude>.04f; bool jumpable=NavigationReady&&!agent.isOnOffMeshLink&&JumpElapsed<0&&JumpHasHeadroom();
  mannerismFrame=mannerisms.Tick(Time.time,Disguised,moving,jumpable);
  bool changed=mannerismPaused!=mannerismFrame.Paused; mannerismPaused=mannerismFrame.Paused;
  // jumpSerial goes up so peers can tell one jump from the next.
  if (mannerismFrame.JumpTriggered) { jumpStartedAt=Time.time; jumpSerial++; }
  // Pause changes and jumps are broadcast immediately.
  if (changed||mannerismFrame.JumpTriggered) Director.Network.SendState(this,true);
 }
 private bool JumpHasHeadroom()
 {
  // Sweeps a .23 m sphere from 1.45 m to 2 m up; any collider that is not part of this mimic
  // blocks the jump.
  foreach(var hit in Physics.SphereCastAll(transform.position+Vector3.up*1.45f,.23f,Vector3.up,.55f,~0,QueryTriggerInteraction.Ignore)) if(hit.collider&&hit.collider.GetComponentInParent<MimicActor>()!=this) return false;
  return true;
 }
 private void TickTurning()
 {
  Vector3 direction=Vector3.zero;
  // An explicit facing request wins. Otherwise the mimic turns along the agent's desired velocity,
  // or toward the steering target when that velocity is nearly zero.
  if (faceRequested) direction=facePoint-transform.position;
  else if (NavigationReady&&!agent.isStopped) { direction=agent.desiredVelocity; if (direction.sqrMagnitude<.01f) direction=agent.steeringTarget-transform.position; }
  // Directions shorter than .1 m are ignored, so the mimic does not jitter in place.
  direction.y=0; if (direction.sqrMagnitude<.01f) return;
  Quaternion facing=Quaternion.LookRotation(direction);
  // While disguised, mannerisms decide between a snap turn and their own turn rate; otherwise the
  // rate is at least 260 degrees per second.
  if (Disguised&&mannerismFrame.SnapTurn) transform.rotation=facing;
  else { float speed=Disguised?mannerismFrame.TurnRateDegrees:Mathf.Max(260,mannerismFrame.TurnRateDegrees); transform.rotation=Quaternion.RotateTowards(transform.rotation,facing,speed*Time.deltaTime); }
 }
 private void UpdateJumpPose()
 {
  // Jump pose is normalized to 0..1 over JumpDuration, and -1 when no jump is active.
  float elapsed=JumpElapsed; Visual.SetJumpPose(elapsed<0?-1:elapsed/JumpDuration);
  // The jump sound plays once per jumpSerial.
  if (elapsed>=0&&jumpSerial!=lastJumpSound) { lastJumpSound=jumpSerial; if (Visual.Source&&Visual.Source.jumpSound!=null) Visual.Source.jumpSound.Play(transform.position); }
  // The land sound plays on the frame the jump window ends.
  if (wasJumping&&elapsed<0&&Visual.Source&&Visual.Source.landSound!=null) Visual.Source.landSound.Play(transform.position);
  wasJumping=elapsed>=0;
 }
 /// <summary>
 /// Pushes every non-kinematic rigidbody under a hinge within .8 m forward with an impulse of 5,
 /// applied 1 m above the feet.
 /// </summary>
 private void NudgeDoors() { var colliders=Physics.OverlapSphere(transform.position+Vector3.up*.8f,.8f,~0,QueryTriggerInteraction.Ignore); foreach(var c in colliders) if (c.GetComponentInParent<PhysGrabHinge>()) { var body=c.attachedRigidbody; if (body && !body.isKinematic) body.AddForceAtPosition(transform.forward*5,transform.position+Vector3.up,ForceMode.Impulse); } }
 /// <summary>
 /// Ignores players, kinematic bodies and hits within .6 s of the last one. Speed is the closing
 /// velocity along the line from the object's centre of mass to the mimic's centre, and must be at
 /// least 2.5. Damage is round(speed × √max(.1, mass) × 2), clamped to 8..40: speed 3 and mass 4
 /// give 12.
 /// </summary>
 private void OnCollisionEnter(Collision hit) { if (!Authority||Time.time-lastImpact<.6f||!hit.rigidbody||hit.rigidbody.isKinematic||hit.collider.GetComponentInParent<PlayerAvatar>()||hit.collider.GetComponentInParent<PlayerController>()) return; Vector3 direction=(AuthoritativePosition+Vector3.up*.8f-hit.rigidbody.worldCenterOfMass).normalized; float speed=Vector3.Dot(hit.relativeVelocity,direction); if (speed<2.5f) return; lastImpact=Time.time; TakeDamage(Mathf.Clamp(Mathf.RoundToInt(speed*Mathf.Sqrt(Mathf.Max(.1f,hit.rigidbody.mass))*2),8,40)); }
 /// <summary>
 /// Each hit costs 1 to 1000 health, and the health bar uses 90 as full. At zero or below the
 /// Director removes the mimic; otherwise it is stunned.
 /// </summary>
 internal void TakeDamage(int amount) { if (!Authority||amount<=0) return; health-=Mathf.Clamp(amount,1,1000); if (Visual) Visual.SetHealthFraction(Mathf.Clamp01(health/90f)); if (health<=0) { Plugin.Log.LogInfo("Mimic killed."); Director.RemoveActor(true); } else SetState(MimicState.Stunned); }
 /// <summary>
 /// stateTime starts at StunSeconds minus the clamped duration, so the stun ends after that
 /// duration: 5 s gives -3.2, which needs 5 s to pass 1.8.
 /// </summary>
 internal void Stun(float duration) { if (!Authority||duration<=0) return; SetState(MimicState.Stunned); stateTime=StunSeconds-Mathf.Clamp(duration,.1f,5); }
 internal void ApplyRemote(Vector3 position,float yaw,MimicState state,int attackTarget=-1,float attackElapsed=0,int serial=0,float jumpAge=-1,int newJumpSerial=0,bool paused=false,int authorityActor=0,int pursuitTarget=-1,float lureAge=-1,bool persistentPursuit=false,double sentAt=0,int remoteHealth=90,bool stopped=false)
 {
  // Extrapolated values are kept only while the same client stays authority.
  bool sameAuthority=authorityActor==remoteAuthorityActor;
  // While the same bite continues, the locally advanced elapsed time is kept if larger, so a late
  // message cannot rewind the pose.
  float localAttackElapsed=State==MimicState.Attack&&state==MimicState.Attack&&serial==attackSerial&&attackTarget==remoteAttackTarget&&sameAuthority?AttackElapsed:0;
  // The same rule keeps a running jump from rewinding.
  float localJumpAge=sameAuthority&&newJumpSerial==jumpSerial&&jumpAge>=0&&remoteJumpElapsed>=0?Mathf.Clamp(remoteJumpElapsed+Time.time-remoteJumpReceivedAt,0,JumpDuration):-1;
  // A pause is honoured only in the disguised states. A change of authority clears lastJumpSound,
  // so jump serials from the new authority can sound again.
  remotePosition=position;remoteYaw=yaw;State=state;remoteAttackTarget=attackTarget;remoteAttackElapsed=Mathf.Clamp(Mathf.Max(attackElapsed,localAttackElapsed),0,BiteAttackCycle.Duration);remoteAttackReceivedAt=remoteStateReceivedAt=Time.time;attackSerial=serial;remotePaused=paused&&(state==MimicState.Approach||state==MimicState.Lure);remoteJumpElapsed=jumpAge<0?-1:Mathf.Clamp(Mathf.Max(jumpAge,localJumpAge),0,JumpDuration);remoteJumpReceivedAt=Time.time;jumpSerial=newJumpSerial;if(!sameAuthority)lastJumpSound=0;remoteAuthorityActor=authorityActor;snapshots.Push(sentAt,position.x,position.y,position.z,yaw,stopped,authorityActor);
  // Received health is clamped to 0..90 before the bar updates.
  health=Mathf.Clamp(remoteHealth,0,90); if (Visual) Visual.SetHealthFraction(health/90f);
  // The target comes from the restored policy and is null when that actor cannot be found.
  targetPolicy.Restore(pursuitTarget,lureAge,persistentPursuit,Time.time); target=GameBridge.FindActor(targetPolicy.TargetActor);
 }
 /// <summary>
 /// Nothing plays while another voice is speaking. An id that cannot be found drops the speech. A
 /// found phrase is converted from 16-bit range to floats, with a clip length of samples divided by
 /// channels. With no id, the robot voice speaks the lure line at the clamped index.
 /// </summary>
 internal void PlaySpeech(string phraseId,int lure) { if (voiceSource.isPlaying || (robotSource&&robotSource.isPlaying)) return; var phrase = string.IsNullOrEmpty(phraseId) ? null : Director.Network.FindPhrase(SourceActor, phraseId); if (!string.IsNullOrEmpty(phraseId) && phrase == null) return; if (phrase!=null&&phrase.ActorNumber==SourceActor&&phrase.Id==phraseId) { if (ownedClip) Destroy(ownedClip); var data=new float[phrase.Samples.Length]; for(int i=0;i<data.Length;i++) data[i]=phrase.Samples[i]/32768f; ownedClip=AudioClip.Create("FalseFriend recording",data.Length/phrase.Channels,phrase.Channels,phrase.SampleRate,false); ownedClip.SetData(data,0); voiceSource.clip=ownedClip; voiceSource.Play(); } else SpeakRobot(Lures[Mathf.Clamp(lure,0,Lures.Length-1)]); }
 /// <summary>
 /// Returns true for a serial already played from the same authority, so repeats count as handled,
 /// and false when the phrase or the attack source is missing.
 /// </summary>
 internal bool PlayAttackVoice(string phraseId,int serial,int authorityActor)
 {
  if(authorityActor==attackAudioAuthority&&serial<=lastAttackAudioSerial)return true;
  var phrase=Director.Network.FindPhrase(SourceActor,phraseId); if(phrase==null||phrase.ActorNumber!=SourceActor||phrase.Id!=phraseId||!attackVoiceSource)return false;
  attackAudioAuthority=authorityActor; lastAttackAudioSerial=serial;
  // All other voices are stopped, so the attack recording plays alone and drives the mouth level.
  if(voiceSource)voiceSource.Stop(); if(robotVoice)robotVoice.StopAndClearVoice(); attackVoiceSource.Stop(); if(attackVoiceClip)Destroy(attackVoiceClip);
  var data=new float[phrase.Samples.Length]; for(int i=0;i<data.Length;i++)data[i]=phrase.Samples[i]/32768f;
  attackVoiceClip=AudioClip.Create("FalseFriend matching attack recording",data.Length/phrase.Channels,phrase.Channels,phrase.SampleRate,false); attackVoiceClip.SetData(data,0); attackVoiceSource.clip=attackVoiceClip; attackVoiceSource.Play(); return true;
 }
 private void TransferAuthority(bool authority)
 {
  // Cancels the bite and lock and clears snapshots and recovery, so nothing from the previous role
  // carries over.
  bite.Cancel(Time.time); VictimGrabLock.Release(this); Authority=authority; snapshots.Reset(); targetRecovery.Reset(); wasHeld=false;
  if (body) body.interpolation=authority?RigidbodyInterpolation.Interpolate:RigidbodyInterpolation.None;
  // Losing authority disables the agent and seeds the remote pose from where the mimic stands.
  if (!authority) { if (agent) agent.enabled=false; remotePosition=transform.position; remoteYaw=transform.eulerAngles.y; return; }
  // Gaining authority reattaches navigation, resolves the target from the restored policy and
  // resumes with Chase if pursuit was committed.
  TryAttachNavigation(.4f); target=GameBridge.FindActor(targetPolicy.TargetActor); if (!EligibleTarget(target)) ResetLurePolicy(); targetPolicy.UpdateTimeout(Time.time); SetState(targetPolicy.PursuitCommitted?MimicState.Chase:MimicState.Approach);
 }
 /// <summary>
 /// Requires an agent that exists, is enabled and is on the navmesh.
 /// </summary>
 private bool NavigationReady => agent && agent.enabled && agent.isOnNavMesh;
 private bool TryAttachNavigation(float radius)
 {
  if (NavigationReady) return true;
  // The agent is disabled first, so it can be placed again from scratch.
  if (agent && agent.enabled) agent.enabled=false;
  // Fails when there is no navmesh within the radius, or when the motor reports the sampled point
  // cannot be occupied.
  if (!NavMesh.SamplePosition(transform.position,out var hit,radius,NavMesh.AllAreas)) return false;
  if (motor && !motor.CanOccupy(hit.position)) return false;
  // The agent is added while the object is inactive and left disabled, so it is enabled only after
  // the transform sits on the sampled point below.
  if (!agent) { bool hierarchyActive=gameObject.activeSelf; if (hierarchyActive) gameObject.SetActive(false); agent=gameObject.AddComponent<NavMeshAgent>(); agent.enabled=false; if (hierarchyActive) gameObject.SetActive(true); }
  Vector3 previous=transform.position;
  // updatePosition and updateRotation are off because FixedUpdate and TickTurning drive the
  // transform.
  agent.height=1.6f; agent.radius=.35f; agent.baseOffset=0; agent.speed=2.7f; agent.acceleration=8; agent.angularSpeed=260; agent.updateRotation=false; agent.updatePosition=false; agent.stoppingDistance=.2f; agent.autoTraverseOffMeshLink=true; agent.avoidancePriority=55;
  transform.position=hit.position; if (body) body.position=hit.position; agent.enabled=true;
  // If Warp fails or leaves the agent off the navmesh, the agent is disabled and the old position
  // restored.
  if (agent.Warp(hit.position) && agent.isOnNavMesh) return true;
  agent.enabled=false; transform.position=previous; if (body) body.position=previous; return false;
 }
 private void SpeakRobot(string text)
 {
  if (!robotVoice) {
   // The TTS prefab comes from the disguise source's voice, then from the local player's, then
   // from a loaded "Voice" resource; with none found nothing is spoken.
   var donor=GameBridge.Voice(Visual.Source)?.TTSprefab;
   if (!donor) donor=GameBridge.Voice(PlayerAvatar.instance)?.TTSprefab;
   if (!donor) { var voiceObject=Resources.Load<GameObject>("Voice"); var voiceChat=voiceObject?voiceObject.GetComponent<PlayerVoiceChat>():null; if (voiceChat) donor=voiceChat.TTSprefab; }
   if (!donor) return;
   robotVoiceObject=Instantiate(donor,transform); robotVoiceObject.name="False Friend Robotic Voice";
   robotVoiceObject.transform.localPosition=Vector3.up*1.2f; robotVoiceObject.transform.localRotation=Quaternion.identity;
   robotVoice=robotVoiceObject.GetComponent<TTSVoice>();
   if (!robotVoice) { Destroy(robotVoiceObject); return; }
   // The TTSVoice component is switched off here, yet TTSSpeakNow is still called on it below.
   robotVoice.enabled=false;
   foreach(var behaviour in robotVoiceObject.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour is AudioLowPassLogic) behaviour.enabled=false; // Preserve false-friend mechanical tone.
   robotSource=robotVoiceObject.GetComponent<AudioSource>();
   // The robot source gets the donor's proximity setup, with the text-to-speech flag set.
   if (robotSource) ConfigureAudio(robotSource, Visual.Source, true);
  }
  robotVoice.TTSSpeakNow(text,false);
 }
 /// <summary>
 /// Releases the victim lock and runtime clips, and clears Director.Active only if it still points
 /// at this mimic.
 /// </summary>
 private void OnDestroy() { bite.Cancel(Time.time); VictimGrabLock.Release(this); if (ownedClip) Destroy(ownedClip); if (attackVoiceClip) Destroy(attackVoiceClip); if (Director&&Director.Active==this) Director.Active=null; }
}
