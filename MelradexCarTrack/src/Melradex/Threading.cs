using System.Collections.Generic;
using System.Threading;

namespace Melradex.Threading
{
    public delegate void ThreadTaskDelegate();

    /// <summary>A piece of work handed to a ManagedThread.</summary>
    public class ThreadTask
    {
        public readonly ThreadTaskDelegate Task;

        public ThreadTask(ThreadTaskDelegate task)
        {
            this.Task = task;
        }
    }

    /// <summary>
    /// A background worker thread that runs its queued tasks one after another, in order.
    /// </summary>
    public class ManagedThread
    {
        readonly Queue<ThreadTask> tasks = new Queue<ThreadTask>();
        readonly Thread thread;
        readonly int hardwareThread;
        bool killed;

        public ManagedThread() : this(-1) { }

        /// <summary>hardwareThread is the Xbox core to run on; PCs let the system choose.</summary>
        public ManagedThread(int hardwareThread)
        {
            this.hardwareThread = hardwareThread;
            this.thread = new Thread(this.Run);
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        public void AddTask(ThreadTask task)
        {
            lock (this.tasks)
            {
                this.tasks.Enqueue(task);
                Monitor.Pulse(this.tasks);
            }
        }

        /// <summary>Ends the thread once the task it is running returns.</summary>
        public void Kill()
        {
            lock (this.tasks)
            {
                this.killed = true;
                Monitor.Pulse(this.tasks);
            }
        }

        void Run()
        {
            if (this.hardwareThread >= 0)
                Thread.CurrentThread.SetProcessorAffinity(new int[] { this.hardwareThread });
            while (true)
            {
                ThreadTask task;
                lock (this.tasks)
                {
                    while (this.tasks.Count == 0 && !this.killed)
                        Monitor.Wait(this.tasks);
                    if (this.killed)
                        return;
                    task = this.tasks.Dequeue();
                }
                task.Task();
            }
        }
    }
}
