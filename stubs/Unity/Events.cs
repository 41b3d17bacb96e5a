// Stand-in for Unity's events (UnityEngine.Events): runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => _calls.Add(call);
        public override void RemoveAllListeners() => _calls.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in _calls.ToArray())
            {
                // Exceptions are logged and later listeners still run; Unity's Invoke lets them
                // propagate.
                try { call(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public override void RemoveAllListeners() => _calls.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _calls.ToArray())
            {
                try { call(arg0); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
