// Stand-in for Photon Voice 2 (Photon.Voice.PUN): the PUN voice client component.
namespace Photon.Voice.PUN
{
    public class PunVoiceClient : UnityEngine.MonoBehaviour
    {
    }
}
