using System;
using System.Collections.Concurrent;
using System.Threading;

namespace DaktylDB.Utils.SimpleThreadPool
{
    /// <summary>
    /// Runs queued tasks on a fixed number of threads; Dispose waits until every queued task has
    /// run and then ends the threads.
    /// </summary>
    public class Pool : IDisposable
    {
        private BlockingCollection<Action> tasks = new BlockingCollection<Action>();
        private Thread[] threads;

        public Pool(int threads)
        {
            this.threads = new Thread[threads];
            for (int i = 0; i < threads; i++)
            {
                this.threads[i] = new Thread(() =>
                {
                    foreach (Action task in tasks.GetConsumingEnumerable())
                    {
                        task();
                    }
                });
                this.threads[i].Start();
            }
        }

        public void QueueTask(Action task)
        {
            tasks.Add(task);
        }

        public void Dispose()
        {
            tasks.CompleteAdding();
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            tasks.Dispose();
        }
    }
}
