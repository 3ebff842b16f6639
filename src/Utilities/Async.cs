/*
 * Async keeps its pending callbacks in a list that becomes null on completion. Async<T> stores a
 * result, then completes an inner Async whose callbacks read that result.
 */
using System;
using System.Collections.Generic;

namespace Fennelia.Utilities
{
    // An operation that completes once; Waits made before it completes run in their order when it does,
    // a Wait made after runs at once.
    public class Async
    {
        private List<Action> _waits = new List<Action>();

        public bool isCompleted => _waits == null;

        public static Async MakePrecompleted()
        {
            var async = new Async();
            async.Complete();
            return async;
        }

        public void Complete()
        {
            if (isCompleted)
                return;
            var waits = _waits;
            // Setting the list to null first marks completion, so a Wait called from inside a
            // callback runs at once instead of changing the list being looped over, and a repeated
            // Complete returns early.
            _waits = null;
            foreach (var wait in waits)
                wait();
        }

        public void Wait(Action action)
        {
            if (isCompleted)
                action();
            else
                _waits.Add(action);
        }
    }

    public class Async<T>
    {
        private readonly Async _async = new Async();
        private T _result;

        public bool isCompleted => _async.isCompleted;

        public static Async<T> MakePrecompleted(T result)
        {
            var async = new Async<T>();
            async.Complete(result);
            return async;
        }

        public void Complete(T result)
        {
            // A second Complete is ignored, and the first result stays.
            if (isCompleted)
                return;
            _result = result;
            _async.Complete();
        }

        public void Wait(Action<T> action) => _async.Wait(() => action(_result));
    }

    public static class ActionExtensions
    {
        /// <summary>
        /// A null action is skipped.
        /// </summary>
        public static void SafeInvoke<T>(this Action<T> action, T arg) => action?.Invoke(arg);
    }
}
