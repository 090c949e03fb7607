// Stand-in for Unity's Addressables (engine host): a label loads the assets registered under it (Host.AssetRegistry), one frame later.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public partial class AssetLabelReference
    {
        [SerializeField] string m_LabelString;
        public string labelString { get => m_LabelString; set => m_LabelString = value; }
    }

    public static partial class Addressables
    {
        /// <summary>Key: a label string or AssetLabelReference. Completes at the end of the next frame: the callback gets
        /// each asset of type T, then Status is Succeeded (Failed when nothing of T is registered; Result is then empty).</summary>
        public static AsyncOperationHandle<IList<T>> LoadAssetsAsync<T>(object key, Action<T> callback)
        {
            var op = new AsyncOperationHandle<IList<T>>.State();
            string label = key is AssetLabelReference r ? r.labelString : key?.ToString();
            Host.Player.NextFrame(() =>
            {
                var list = new List<T>();
                foreach (Object asset in Host.AssetRegistry.Get(label))
                    if (asset != null && asset is T t) list.Add(t);
                foreach (var t in list) callback?.Invoke(t);
                op.Complete(list, list.Count > 0 ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed);
            });
            return new AsyncOperationHandle<IList<T>>(op);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public partial struct AsyncOperationHandle<TObject>
    {
        internal sealed class State
        {
            public AsyncOperationStatus status;
            public TObject result;
            public readonly TaskCompletionSource<TObject> done = new TaskCompletionSource<TObject>();
            public void Complete(TObject r, AsyncOperationStatus s) { result = r; status = s; done.TrySetResult(r); }
        }

        readonly State state;
        internal AsyncOperationHandle(State state) { this.state = state; }

        public AsyncOperationStatus Status => state != null ? state.status : AsyncOperationStatus.None;
        public TObject Result => state != null ? state.result : default;
        public Task<TObject> Task => state?.done.Task;
    }
}
