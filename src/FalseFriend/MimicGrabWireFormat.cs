/*
 * Checks an untyped twelve-slot packet and turns it into a MimicGrabRequest. TryRead matches the
 * protocol string and message kind 7, requires the level and incarnation slots to equal the
 * caller's expected values, and requires a positive serial. It then type-checks a held flag and
 * six floats. Both the grip and pull positions must be finite and lie within 10,000 units of the
 * origin. The sender comes from the caller's argument, never from the packet.
 */
namespace FalseFriend
{
    /// <summary>
    /// Immutable result of TryRead, built only after every check passes.
    /// </summary>
    internal readonly struct MimicGrabRequest
    {
        internal readonly int Sender;
        internal readonly int Serial;
        internal readonly bool Held;
        internal readonly float GripX;
        internal readonly float GripY;
        internal readonly float GripZ;
        internal readonly float PullX;
        internal readonly float PullY;
        internal readonly float PullZ;

        internal MimicGrabRequest(int sender, int serial, bool held,
            float gripX, float gripY, float gripZ, float pullX, float pullY, float pullZ)
        {
            Sender = sender;
            Serial = serial;
            Held = held;
            GripX = gripX;
            GripY = gripY;
            GripZ = gripZ;
            PullX = pullX;
            PullY = pullY;
            PullZ = pullZ;
        }
    }

    internal static class MimicGrabWireFormat
    {
        internal static bool TryRead(object[] packet, int senderActor, int expectedLevel, int expectedIncarnation,
            out MimicGrabRequest request)
        {
            // Assigned first so the out parameter holds a default value on every false return.
            request = default(MimicGrabRequest);
            // Each slot is tested with `is` before it is cast, so a wrong type returns false
            // instead of throwing. The float slots need boxed floats, so a boxed double or int
            // fails the check.
            if (packet == null || packet.Length != 12 || senderActor <= 0 ||
                expectedLevel <= 0 || expectedIncarnation <= 0 ||
                !(packet[0] is string protocol) || protocol != "FalseFriend/1" ||
                !(packet[1] is int) || (int)packet[1] != 7 ||
                !(packet[2] is int) || (int)packet[2] != expectedLevel ||
                !(packet[3] is int) || (int)packet[3] != expectedIncarnation ||
                !(packet[4] is int) || (int)packet[4] <= 0 ||
                !(packet[5] is bool) || !(packet[6] is float) || !(packet[7] is float) ||
                !(packet[8] is float) || !(packet[9] is float) || !(packet[10] is float) ||
                !(packet[11] is float))
                return false;
            float x = (float)packet[6], y = (float)packet[7], z = (float)packet[8];
            float px = (float)packet[9], py = (float)packet[10], pz = (float)packet[11];
            // Slots 6–8 form the grip position and slots 9–11 form the pull position.
            if (!PositionValid(x, y, z) || !PositionValid(px, py, pz))
                return false;
            request = new MimicGrabRequest(senderActor, (int)packet[4], (bool)packet[5],
                x, y, z, px, py, pz);
            return true;
        }

        private static bool PositionValid(float x, float y, float z)
        {
            // Squares are summed in double so large floats cannot overflow. The 1e8 limit is a
            // radius of 10,000. For example, (10000, 0, 0) passes, while (10000, 1, 0) sums to
            // 100000001 and fails.
            return Finite(x) && Finite(y) && Finite(z) && (double)x * x + (double)y * y + (double)z * z <= 1e8;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
