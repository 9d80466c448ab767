// Stand-in for the engine's navigation (UnityEngine.AI): the agent that walks a body over the nav
// mesh; with no nav mesh, none is on one.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh => false;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return true;
        }
    }
}
