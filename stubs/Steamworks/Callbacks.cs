// Stand-in for the Steam client library (Steamworks.NET): callback and call-result registration and dispatch.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    internal interface ICallbackTarget
    {
        void Dispatch(object payload);
    }

    internal interface ICallResultTarget
    {
        void Complete(ulong call, object payload, bool ioFailure);
    }

    /// <summary>
    /// Receives every event of type T, inside SteamAPI.RunCallbacks.
    /// </summary>
    public sealed class Callback<T> : ICallbackTarget, IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate func;
        private bool registered;

        private Callback(DispatchDelegate func)
        {
            this.func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            // A null func is accepted here, and every event of type T is then dropped at Dispatch.
            // Steamworks.NET throws when a Callback is registered with a null function.
            var callback = new Callback<T>(func);
            CallbackDispatcher.Register(typeof(T), callback);
            callback.registered = true;
            return callback;
        }

        public void Unregister()
        {
            if (registered)
            {
                CallbackDispatcher.Unregister(typeof(T), this);
                registered = false;
            }
        }

        public void Dispose()
        {
            Unregister();
        }

        void ICallbackTarget.Dispatch(object payload)
        {
            func?.Invoke((T)payload);
        }
    }

    /// <summary>
    /// Receives the result of one asynchronous call, inside SteamAPI.RunCallbacks.
    /// </summary>
    public sealed class CallResult<T> : ICallResultTarget, IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate func;
        private SteamAPICall_t handle = SteamAPICall_t.Invalid;

        private CallResult(APIDispatchDelegate func)
        {
            this.func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            // As in the library, a null func keeps the one given to Create.
            if (func != null)
            {
                this.func = func;
            }
            // If no func was given here or to Create, Set still registers the call, and its result
            // is then dropped at Complete. Steamworks.NET throws in Set when it has no function to
            // call.
            Cancel();
            handle = hAPICall;
            if (handle != SteamAPICall_t.Invalid)
            {
                CallbackDispatcher.SetCallResult(handle.m_SteamAPICall, this);
            }
        }

        public void Cancel()
        {
            if (handle != SteamAPICall_t.Invalid)
            {
                CallbackDispatcher.ClearCallResult(handle.m_SteamAPICall, this);
                handle = SteamAPICall_t.Invalid;
            }
        }

        public void Dispose()
        {
            Cancel();
        }

        void ICallResultTarget.Complete(ulong call, object payload, bool ioFailure)
        {
            if (handle.m_SteamAPICall != call)
            {
                return;
            }
            // Cleared first so the handler may Set this CallResult again.
            handle = SteamAPICall_t.Invalid;
            func?.Invoke((T)payload, ioFailure);
        }
    }

    /// <summary>
    /// Routes queued events to the registered Callback and CallResult objects.
    /// </summary>
    internal static class CallbackDispatcher
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<Type, List<ICallbackTarget>> callbacks = new Dictionary<Type, List<ICallbackTarget>>();
        private static readonly Dictionary<ulong, ICallResultTarget> callResults = new Dictionary<ulong, ICallResultTarget>();

        internal static void Register(Type type, ICallbackTarget target)
        {
            lock (gate)
            {
                if (!callbacks.TryGetValue(type, out List<ICallbackTarget> list))
                {
                    list = new List<ICallbackTarget>();
                    callbacks[type] = list;
                }
                list.Add(target);
            }
        }

        internal static void Unregister(Type type, ICallbackTarget target)
        {
            lock (gate)
            {
                if (callbacks.TryGetValue(type, out List<ICallbackTarget> list))
                {
                    list.Remove(target);
                }
            }
        }

        internal static void SetCallResult(ulong call, ICallResultTarget target)
        {
            lock (gate)
            {
                callResults[call] = target;
            }
        }

        internal static void ClearCallResult(ulong call, ICallResultTarget target)
        {
            lock (gate)
            {
                if (callResults.TryGetValue(call, out ICallResultTarget current) && current == target)
                {
                    callResults.Remove(call);
                }
            }
        }

        internal static void Deliver(PendingEvent e)
        {
            ICallbackTarget[] targets = null;
            ICallResultTarget result = null;
            lock (gate)
            {
                // Snapshot, because handlers may register or unregister while being called.
                if (e.IsCallback && callbacks.TryGetValue(e.Payload.GetType(), out List<ICallbackTarget> list))
                {
                    targets = list.ToArray();
                }
                if (e.Call != 0 && callResults.TryGetValue(e.Call, out result))
                {
                    callResults.Remove(e.Call);
                }
            }
            if (targets != null)
            {
                foreach (ICallbackTarget target in targets)
                {
                    Guard(() => target.Dispatch(e.Payload));
                }
            }
            if (result != null)
            {
                Guard(() => result.Complete(e.Call, e.Payload, e.IOFailure));
            }
        }

        // One throwing handler must not stop the others, as in the library.
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Steam] Exception in a callback: " + ex);
            }
        }
    }

    /// <summary>
    /// An event waiting for RunCallbacks: a callback payload and/or the result of a call.
    /// </summary>
    internal sealed class PendingEvent
    {
        public object Payload;
        public ulong Call;
        public bool IsCallback;
        public bool IOFailure;
    }
}
