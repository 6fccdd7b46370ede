// Stand-in for R.E.P.O. (game assembly): the grab beam, grabbable objects, doors, hurt colliders and enemies.
using System;
using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(100)]
public partial class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabRange = 4f;
    public float minDistanceFromPlayer = 1f;
    public float maxDistanceFromPlayer = 2.5f;
    public PlayerAvatar playerAvatar;
    public Sound startSound = new Sound();
    public Sound stopSound = new Sound();
    public Material physGrabBeamMaterial;
    public PhysGrabBeam physGrabBeamComponent;

    private void Update()
    {
        if (!isLocal || !playerAvatar || playerAvatar.Dead) return;
        bool grab = InputManager.instance && InputManager.instance.KeyHold(InputKey.Grab);
        if (grabbed && (!grab || !grabbedPhysGrabObject)) ReleaseObject();
        if (!grabbed) RayCheck(grab);
        if (grabbed) HoldObject();
    }

    private void RayCheck(bool _grab)
    {
        Transform view = playerAvatar.localCamera ? playerAvatar.localCamera.GetOverrideTransform() : null;
        if (!view) return;
        RaycastHit best = default;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(view.position, view.forward, grabRange, ~0, QueryTriggerInteraction.Ignore))
        {
            if (!hit.collider || hit.collider.GetComponentInParent<PlayerAvatar>() == playerAvatar) continue;
            if (!found || hit.distance < best.distance) { best = hit; found = true; }
        }
        PhysGrabObject target = found ? best.collider.GetComponentInParent<PhysGrabObject>() : null;
        if (!target) return;
        if (Aim.instance) Aim.instance.SetState(Aim.State.Grabbable);
        if (!_grab) return;
        grabbed = true;
        grabbedPhysGrabObject = target;
        if (Aim.instance) Aim.instance.SetState(Aim.State.Grab);
        startSound.Play(view.position);
    }

    private void HoldObject()
    {
        Transform view = playerAvatar.localCamera.GetOverrideTransform();
        Rigidbody body = grabbedPhysGrabObject.rb;
        if (Aim.instance) Aim.instance.SetState(Aim.State.Grab);
        if (!body || body.isKinematic) return;
        Vector3 pull = view.position + view.forward * Mathf.Clamp(maxDistanceFromPlayer, minDistanceFromPlayer, grabRange);
        body.velocity = (pull - body.worldCenterOfMass) * 5f;
    }

    private void ReleaseObject()
    {
        grabbed = false;
        grabbedPhysGrabObject = null;
        stopSound.Play(transform.position);
    }
}

public partial class PhysGrabBeam : MonoBehaviour
{
    public Transform PhysGrabPointOrigin;
}

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;

    private void Awake() => rb = GetComponent<Rigidbody>();
}

public partial class PhysGrabHinge : MonoBehaviour
{
}

public partial class Enemy : MonoBehaviour
{
}

public partial class HurtCollider : MonoBehaviour
{
    public enum HitType { KillWeak }

    public bool enemyLogic = true;
    public Enemy enemyHost;
    public float enemyDamageCooldown = 0.5f;
    public bool enemyRayCast;
    public bool enemyKill;
    public int enemyDamage;
    public bool enemyStun;
    public float enemyStunTime = 1f;
    public Action onImpactAny;
    private readonly Dictionary<GameObject, float> hits = new Dictionary<GameObject, float>();
    private readonly List<GameObject> expired = new List<GameObject>();

    private void Update()
    {
        expired.Clear();
        foreach (KeyValuePair<GameObject, float> hit in hits)
            if (!hit.Key || hit.Value <= Time.time) expired.Add(hit.Key);
        foreach (GameObject key in expired) hits.Remove(key);
    }

    private bool CanHit(GameObject hitObject, float cooldown, bool raycast, Vector3 hitPosition, HitType hitType)
    {
        if (!hitObject || hits.TryGetValue(hitObject, out float until) && until > Time.time) return false;
        if (raycast)
        {
            Vector3 origin = GetComponent<Collider>() ? GetComponent<Collider>().bounds.center : transform.position;
            Vector3 delta = hitPosition - origin;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider && !hit.collider.transform.IsChildOf(hitObject.transform)) return false;
        }
        hits[hitObject] = Time.time + cooldown;
        return true;
    }
}
