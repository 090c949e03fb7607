// Stand-in for Unity's Visual Effect Graph (engine host): no particles; keeps the values set and the events sent.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public partial class VisualEffect : Behaviour
    {
        /// <summary>Host-readable: exposed values by name, and every event sent, in order, with a copy of its attributes (null without).</summary>
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public List<string> SentEvents = new List<string>();
        public List<Dictionary<string, object>> SentAttributes = new List<Dictionary<string, object>>();

        public void SetFloat(string name, float f) => Values[name] = f;
        public void SetInt(string name, int i) => Values[name] = i;
        public void SetVector3(string name, Vector3 v) => Values[name] = v;
        public VFXEventAttribute CreateVFXEventAttribute() => new VFXEventAttribute();
        public void SendEvent(string eventName) => SendEvent(eventName, null);

        /// <summary>The event takes the attributes as they are now; the attribute object may be set again for the next event.</summary>
        public void SendEvent(string eventName, VFXEventAttribute eventAttribute)
        {
            SentEvents.Add(eventName);
            SentAttributes.Add(eventAttribute == null ? null : new Dictionary<string, object>(eventAttribute.Values));
        }
    }

    /// <summary>Per-event values handed with SendEvent.</summary>
    public class VFXEventAttribute
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void SetFloat(string name, float f) => Values[name] = f;
        public void SetInt(string name, int i) => Values[name] = i;
        public void SetVector3(string name, Vector3 v) => Values[name] = v;
    }
}
