// Stand-in for Unity's physics step (engine host): trigger enter/exit messages from overlapping colliders after each fixed step.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static partial class PhysicsRuntime
    {
        static HashSet<(Collider, Collider)> pairs = new HashSet<(Collider, Collider)>();

        public static void Reset() => pairs.Clear();

        /// <summary>Any trigger overlapping another collider (not of the same object or rigidbody) makes a pair;
        /// new pairs get OnTriggerEnter, vanished ones OnTriggerExit, on both sides.</summary>
        public static void FixedStep()
        {
            var cols = UnityEngine.Physics.Live().ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < cols.Count; i++)
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider a = cols[i], b = cols[j];
                    if (!a.isTrigger && !b.isTrigger || a.gameObject == b.gameObject) continue;
                    Rigidbody ra = a.attachedRigidbody;
                    if (ra != null && ra == b.attachedRigidbody) continue;
                    if (!Geo.Overlap(a.Box(), b.Box())) continue;
                    var p = pairs.Contains((b, a)) ? (b, a) : (a, b);
                    now.Add(p);
                    if (!pairs.Contains(p)) Send(p, "OnTriggerEnter");
                }
            var old = pairs;
            pairs = now;
            foreach (var p in old)
                if (!now.Contains(p)) Send(p, "OnTriggerExit");
        }

        static void Send((Collider a, Collider b) p, string message)
        {
            Notify(p.a, p.b, message);
            Notify(p.b, p.a, message);
        }

        static void Notify(Collider self, Collider other, string message)
        {
            if (self == null) return;
            foreach (var mb in self.GetComponents<MonoBehaviour>())
                Player.SendMessageTo(mb, message, other);
        }
    }
}
