// Stand-in for Unity's Visual Effect Graph (engine host): no particles; keeps the values set and the events sent.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public partial class VisualEffect : Behaviour
    {
        /// <summary>Host-readable: exposed values by name, and every event sent, in order.</summary>
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public List<string> SentEvents = new List<string>();

        public void SetFloat(string name, float f) => Values[name] = f;
        public void SetInt(string name, int i) => Values[name] = i;
        public void SetVector3(string name, Vector3 v) => Values[name] = v;
        public void SendEvent(string eventName) => SentEvents.Add(eventName);
    }
}
