// Stand-in for R.E.P.O. (game assembly): the player avatar, its controller, health, vision and camera.
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string playerName;
    public string steamID;
    public bool isLocal;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerHealth playerHealth;
    public Transform playerTransform;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerLocalCamera localCamera;
    public RoomVolumeCheck RoomVolumeCheck;
    public Sound jumpSound = new Sound();
    public Sound landSound = new Sound();
    internal PlayerVoiceChat voiceChat;
    private bool deadSet;
    private bool isTumbling;
    private bool isDisabled;

    public bool Dead => deadSet;

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        Debug.Log($"Player {playerName} died.");
    }
}

public partial class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    private int maxHealth = 100;
    public Gradient healthMaterialColor;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool ignoreImmunity = false)
    {
        if (damage <= 0 || !playerAvatar || playerAvatar.Dead) return;
        Hurt(damage, enemyIndex);
        GameHost.OnHurt(playerAvatar, damage);
    }

    public void Hurt(int damage, int enemyIndex)
    {
        if (damage <= 0 || playerAvatar.Dead) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public GameObject playerAvatar;
    public PlayerAvatar playerAvatarScript;
    public float MoveSpeed = 3f;
    public float JumpForce = 4.5f;
    private bool JumpImpulse;
    private float JumpInputBuffer;
    private float InputDisableTimer;
    private float moveMultiplier = 1f, moveMultiplierTimer;

    public void MoveMult(float multiplier, float time)
    {
        moveMultiplier = multiplier;
        moveMultiplierTimer = time;
    }

    public void InputDisable(float time) => InputDisableTimer = Mathf.Max(InputDisableTimer, time);

    private void Update()
    {
        if (InputDisableTimer > 0f) InputDisableTimer -= Time.deltaTime;
        if (moveMultiplierTimer > 0f) moveMultiplierTimer -= Time.deltaTime;
        if (JumpInputBuffer > 0f) JumpInputBuffer -= Time.deltaTime;
        if (InputDisableTimer <= 0f && InputManager.instance && InputManager.instance.KeyDown(InputKey.Jump))
            JumpInputBuffer = 0.1f;
    }

    private void FixedUpdate()
    {
        if (!rb || rb.isKinematic || playerAvatarScript && playerAvatarScript.Dead) return;
        Vector2 stick = InputDisableTimer > 0f || !InputManager.instance ? Vector2.zero : InputManager.instance.GetMovement();
        float speed = MoveSpeed * (moveMultiplierTimer > 0f ? moveMultiplier : 1f);
        Vector3 velocity = new Vector3(stick.x, 0f, stick.y) * speed;
        if (velocity.sqrMagnitude > 0f && GameHost.Blocked(this, velocity * Time.fixedDeltaTime)) velocity = Vector3.zero;
        bool grounded = Mathf.Abs(rb.velocity.y) < 0.01f;
        if (JumpInputBuffer > 0f && grounded) { JumpImpulse = true; JumpInputBuffer = 0f; }
        velocity.y = rb.velocity.y;
        if (JumpImpulse)
        {
            JumpImpulse = false;
            velocity.y = JumpForce;
            if (playerAvatarScript) playerAvatarScript.jumpSound.Play(transform.position);
        }
        rb.velocity = velocity;
    }
}

public partial class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public partial class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}
