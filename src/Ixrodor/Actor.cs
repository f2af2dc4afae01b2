/*
 * Runs a subclass's Engage loop on its own background thread, between the BeginProcessing and
 * FinishProcessing hooks, and exposes volatile flags for start, finish and shutdown. A caller
 * invokes Start. It may then block in WaitForEngage to learn whether setup succeeded. Later it
 * calls ShutdownAsync, which forwards once to the subclass's RequestShutdown, and then waits on
 * the exit signal with WaitForExit. The subclass's Engage is expected to call ConfirmShutdown when
 * it sees the request. Each hook failure is written to the console and kept as the last exception.
 */
using System;
using System.Threading;

namespace Ixrodor
{
    public abstract class Actor
    {
        protected Actor()
        {
            this.Name = "N/A";
        }

        public string Name { get; private set; }

        public bool ThreadFinished
        {
            get
            {
                return this.thread_fin;
            }
        }

        public bool ShutdownRequested
        {
            get
            {
                return this.shutdown_req;
            }
        }

        public bool ShutdownConfirmed
        {
            get
            {
                return this.shutdown_ack;
            }
        }

        protected virtual string GetThreadName()
        {
            return this.GetType().Name + "/" + this.GetHashCode();
        }

        public void Start()
        {
            // The name is fixed here, before the thread exists, so Undertake can copy it onto the
            // thread and log lines use the same value.
            this.Name = this.GetThreadName();
            new Thread(this.Undertake).Start();
        }

        public Exception WaitForEngage()
        {
            // Spins, yielding the time slice, until setup either succeeded or the thread ended. It
            // returns null once engaged; otherwise it returns the last recorded exception, which
            // stays null when BeginProcessing simply returned false.
            while (!this.thread_ack && !this.thread_fin)
            {
                Thread.Sleep(0);
            }
            if (this.thread_ack)
            {
                return null;
            }
            return this.lastException;
        }

        public void ShutdownAsync()
        {
            // The check and set run under the lock so that concurrent callers trigger
            // RequestShutdown just once; the call itself runs outside the lock.
            lock (this)
            {
                if (this.shutdown_req)
                {
                    return;
                }
                this.shutdown_req = true;
            }
            this.RequestShutdown();
        }

        public bool WaitForExit(TimeSpan duration)
        {
            return this.signal.WaitOne(duration);
        }

        public void WaitForExit()
        {
            this.signal.WaitOne();
        }

        private void Undertake()
        {
            Thread.CurrentThread.Name = this.Name;
            Thread.CurrentThread.IsBackground = true;
            // The outer finally marks the thread finished and sets the exit signal on every path,
            // including a failed or declined BeginProcessing, so WaitForEngage and WaitForExit are
            // not left waiting.
            try
            {
                try
                {
                    if (!this.BeginProcessing())
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{1}.BeginProcessing Occured An Exception: {0}", ex, this.Name);
                    this.lastException = ex;
                    return;
                }
                // Reached only after BeginProcessing returned true; from here FinishProcessing
                // runs even if Engage throws.
                this.thread_ack = true;
                try
                {
                    try
                    {
                        this.Engage();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Stored before the handler runs, so if ProcessException itself
                            // throws, the handler's exception replaces it as the last one.
                            this.lastException = ex;
                            this.ProcessException(ex);
                        }
                        catch (Exception sex)
                        {
                            this.lastException = sex;
                            Console.WriteLine("{2}.ProcessException Occurs An Exception: {0}\nOriginal Exception: {1}", sex, ex, this.Name);
                        }
                    }
                }
                finally
                {
                    try
                    {
                        this.FinishProcessing();
                    }
                    catch (Exception ex)
                    {
                        this.lastException = ex;
                        Console.WriteLine("{1}.FinishProcessing Occured An Exception: {0}", ex, this.Name);
                    }
                }
            }
            finally
            {
                this.thread_fin = true;
                this.signal.Set();
            }
        }

        protected void ConfirmShutdown()
        {
            // Set before ShutdownProcessing runs, so ShutdownConfirmed reads true even when that
            // hook throws.
            this.shutdown_ack = true;
            try
            {
                this.ShutdownProcessing();
                this.shutdown_fin = true;
            }
            catch (Exception ex)
            {
                this.lastException = ex;
                Console.WriteLine("{1}.ShutdownProcessing Occurs An Exception: {0}", ex, this.Name);
            }
        }

        protected virtual bool BeginProcessing()
        {
            return true;
        }

        protected virtual void FinishProcessing()
        {
        }

        protected virtual void ShutdownProcessing()
        {
        }

        protected virtual void ProcessException(Exception ex)
        {
            Console.WriteLine("{1}.Engage Occured An Exception: {0}", ex, this.Name);
        }

        protected abstract void Engage();

        /// <summary>
        /// Volatile because the worker thread writes these flags while other threads poll them.
        /// </summary>
        volatile bool thread_ack;
        volatile bool thread_fin;

        protected abstract void RequestShutdown();

        volatile bool shutdown_req;
        volatile bool shutdown_ack;
        volatile bool shutdown_fin;

        volatile Exception lastException;

        readonly EventWaitHandle signal = Chronos.CreateManualResetEvent(false);
    }
}
