// Stand-in for the engine's events (UnityEngine.Events): the callbacks a level wires to its objects.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent : Il2CppSystem.Object
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { calls.Add(call); }

        public void Invoke()
        {
            foreach (var call in calls.ToArray()) call();
        }
    }
}
