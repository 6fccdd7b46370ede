// Stand-in for Unity (UnityEngine.AI): an agent following straight paths over the floor rectangles, ticked on Engine.PhysicsStep.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float stoppingDistance;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public bool autoBraking = true;
        public bool autoTraverseOffMeshLink = true;
        public bool updatePosition = true;
        public bool updateRotation = true;
        /// <summary>
        /// avoidancePriority, height and autoTraverseOffMeshLink are stored but never read; agents
        /// pass through each other, unlike Unity's avoidance.
        /// </summary>
        public int avoidancePriority = 50;
        public bool isStopped;
        private NavMeshPath route = new NavMeshPath();
        private int corner;
        private bool live;
        private Vector3 simulated, lastTick, simulatedVelocity;

        /// <summary>
        /// Agents move only on Engine.PhysicsStep ticks, not in Unity's per-frame update.
        /// </summary>
        static NavMeshAgent() { Engine.PhysicsStep += Tick; }

        private bool Live
        {
            get
            {
                bool on = isActiveAndEnabled;
                if (on && !live) Place(transform.position - Vector3.up * baseOffset);
                live = on;
                return on;
            }
        }

        private void Place(Vector3 point)
        {
            simulated = lastTick = point;
            simulatedVelocity = Vector3.zero;
            route = new NavMeshPath();
        }

        public bool isOnNavMesh => Live && NavMesh.Nearest(simulated, NavMesh.OnMesh, out _) >= 0;
        /// <summary>
        /// Paths are found at once in SetDestination, so pathPending is never true, where Unity may
        /// leave it true for a while.
        /// </summary>
        public bool isOnOffMeshLink => false;
        public bool pathPending => false;
        public bool hasPath => Live && route.points.Length > 1;
        /// <summary>
        /// Read-only here, while Unity lets velocity be set.
        /// </summary>
        public Vector3 velocity { get; private set; }

        public Vector3 nextPosition
        {
            get => simulated;
            set { if (Live) simulated = value; }
        }

        public Vector3 steeringTarget => hasPath ? route.points[corner] : simulated;

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float total = Vector3.Distance(simulated, route.points[corner]);
                for (int i = corner; i + 1 < route.points.Length; i++)
                    total += Vector3.Distance(route.points[i], route.points[i + 1]);
                return total;
            }
        }

        public Vector3 desiredVelocity
        {
            get
            {
                if (!hasPath || isStopped) return Vector3.zero;
                float remaining = remainingDistance;
                if (remaining <= stoppingDistance) return Vector3.zero;
                Vector3 toward = route.points[corner] - simulated;
                if (toward.sqrMagnitude < 1e-8f) return Vector3.zero;
                float pace = speed;
                if (autoBraking && acceleration > 0f)
                    pace = Mathf.Min(pace, Mathf.Sqrt(2f * acceleration * (remaining - stoppingDistance)));
                return toward.normalized * pace;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!Live) return false;
            var found = new NavMeshPath();
            if (!NavMesh.CalculatePath(simulated, target, NavMesh.AllAreas, found)) return false;
            route = found;
            corner = 1;
            return true;
        }

        public void ResetPath() => route = new NavMeshPath();

        public bool Warp(Vector3 newPosition)
        {
            if (!Live || NavMesh.Nearest(newPosition, NavMesh.OnMesh, out Vector3 onFloor) < 0) return false;
            Place(onFloor);
            if (updatePosition) transform.position = onFloor + Vector3.up * baseOffset;
            return true;
        }

        private static void Tick(float dt)
        {
            foreach (NavMeshAgent agent in Object.FindObjectsOfType<NavMeshAgent>())
                if (agent && agent.Live) agent.Advance(dt);
        }

        private void Advance(float dt)
        {
            while (hasPath && corner < route.points.Length - 1 && Flat(route.points[corner] - simulated) < Mathf.Max(0.1f, radius * 0.5f))
                corner++;
            if (updatePosition)
            {
                simulatedVelocity = Vector3.MoveTowards(simulatedVelocity, desiredVelocity, acceleration * dt);
                Vector3 next = simulated + simulatedVelocity * dt;
                if (NavMesh.Nearest(next, NavMesh.OnMesh, out Vector3 onFloor) >= 0) simulated = onFloor;
                else simulatedVelocity = Vector3.zero;
                transform.position = simulated + Vector3.up * baseOffset;
                Vector3 facing = new Vector3(simulatedVelocity.x, 0f, simulatedVelocity.z);
                if (updateRotation && facing.sqrMagnitude > 1e-4f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(facing), angularSpeed * dt);
            }
            velocity = (simulated - lastTick) / Mathf.Max(dt, 1e-4f);
            lastTick = simulated;
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    }
}
