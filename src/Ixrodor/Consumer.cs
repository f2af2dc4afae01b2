/*
 * Queues tasks from any thread and processes them one at a time on the actor's thread.
 * ProcessAsync enqueues under the queue lock and sets the wake signal. Engage wakes and drains the
 * queue, treating a null entry, which only RequestShutdown enqueues, as the end marker that
 * confirms shutdown and stops the loop.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Ixrodor
{
    public abstract class Consumer<T> : Actor where T : class
    {
        protected Consumer()
        {
        }

        public bool ProcessAsync(T task)
        {
            // Null is rejected because a null entry in the queue is the shutdown marker.
            if (task == null)
            {
                throw new ArgumentNullException("Task must be non-null object.");
            }
            if (!this.FilterTask(task))
            {
                return false;
            }
            lock (this.queue)
            {
                // The flag is read under the same lock RequestShutdown takes to enqueue the
                // marker, and it is set before that call, so no task can land behind the marker:
                // once the marker is queued, later calls see the request and hand the task to
                // ProcessMissedTask instead.
                if (!this.ShutdownRequested)
                {
                    this.queue.Enqueue(task);
                    this.signal.Set();
                    return true;
                }
            }
            this.ProcessMissedTask(task);
            return false;
        }

        protected sealed override void Engage()
        {
            while (true)
            {
                this.signal.WaitOne();
                // Draining until empty means several enqueues that raise the signal only once are
                // still all processed.
                while (true)
                {
                    T task;
                    lock (this.queue)
                    {
                        if (this.queue.Count == 0)
                        {
                            break;
                        }
                        task = this.queue.Dequeue();
                    }
                    if (task == null)
                    {
                        // Tasks queued before the marker have already been processed by this
                        // point.
                        this.ConfirmShutdown();
                        return;
                    }

                    try
                    {
                        this.ProcessTask(task);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Returning false from the handler, or throwing from it, ends Engage
                            // without confirming shutdown.
                            if (!this.ProcessConsumerException(task, ex))
                            {
                                return;
                            }
                        }
                        catch (Exception sex)
                        {
                            Console.WriteLine("{2}.ProcessConsumerException Occurs An Exception: {0}\nOriginal Exception: {1}", sex, ex, this.Name);
                            return;
                        }
                    }
                }
            }
        }

        protected sealed override void RequestShutdown()
        {
            lock (this.queue)
            {
                this.queue.Enqueue(null);
            }
            this.signal.Set();
        }

        protected virtual bool FilterTask(T task)
        {
            return true;
        }

        protected virtual void ProcessMissedTask(T task)
        {
        }

        protected virtual bool ProcessConsumerException(T task, Exception ex)
        {
            string text;
            if (task == null)
            {
                text = "(null)";
            }
            else
            {
                try
                {
                    text = task + "";
                }
                catch
                {
                    text = "(exception)";
                }
            }
            Console.WriteLine("{2}.ProcessTask Occured An Exception:\nTask: {0}\nException: {1}", text, ex, this.Name);
            return true;
        }

        protected abstract void ProcessTask(T task);

        readonly Queue<T> queue = new Queue<T>();
        readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);
    }
}
