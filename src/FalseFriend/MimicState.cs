namespace FalseFriend;

// Wire values: MimicNetwork sends (int)State and refuses a state above Jump, so Jump stays last.
public enum MimicState
{
    Approach,
    Lure,
    Windup,
    Chase,
    Attack,
    Stunned,
    Grabbed,
    Dwell,
    Jump,
}
