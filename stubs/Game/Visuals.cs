// Stand-in for R.E.P.O. (game assembly): the player avatar's visual rig and its parts.
using UnityEngine;

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
    public Transform leanTransform;
    public Transform tiltTransform;
    public Transform legTwistTransform;
    public Transform bodyTopUpTransform;
    public Transform bodyTopSideTransform;
    public Transform headUpTransform;
    public Transform headSideTransform;
    public Transform headLookAtTransform;
    public Transform attachPointJawTop;
    public Transform attachPointJawBottom;
    public PlayerEyes playerEyes;
}

public partial class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft;
    public Transform eyeRight;
    public Transform pupilLeft;
    public Transform pupilRight;
}

public partial class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
    public Transform rightArmParentTransform;
    public Vector3 basePose;
    public Transform grabberClawParent;
    public Transform grabberOrb;
    public MapToolController mapToolController;
}

public partial class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose;
}

public partial class PlayerAvatarTalkAnimation : MonoBehaviour
{
    public GameObject objectToRotate;
}

public partial class MapToolController : MonoBehaviour
{
    public Transform VisualTransform;
}
