using System.Collections.Generic;
using Zenject;

namespace Fennelia.Utilities
{
    public interface IAsyncTaskProcessor
    {
        Async WaitForMainThread();
    }

    // Completes the Asyncs handed out by WaitForMainThread at the main loop's next Tick, never inside the call.
    public class AsyncTaskProcessor : IAsyncTaskProcessor, ITickable
    {
        private List<Async> _waiting = new List<Async>();

        public Async WaitForMainThread()
        {
            var async = new Async();
            _waiting.Add(async);
            return async;
        }

        public void Tick()
        {
            var ready = _waiting;
            _waiting = new List<Async>();
            foreach (var async in ready)
                async.Complete();
        }
    }
}
