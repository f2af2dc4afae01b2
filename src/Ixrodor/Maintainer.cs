/*
 * Calls Maintain on the actor's thread after each wait on its signal, which RequestMaintaining and
 * RequestShutdown both set to cut the wait short. The wait length starts at one second and is
 * replaced whenever Maintain returns a value; a null return keeps the previous one.
 */
using System;
using System.Threading;

namespace Ixrodor
{
    public abstract class Maintainer : Actor
    {
        protected Maintainer()
        {
        }

        public void RequestMaintaining()
        {
            this.signal.Set();
        }

        protected sealed override void Engage()
        {
            var interval = TimeSpan.FromSeconds(1);
            while (true)
            {
                this.signal.WaitOne(interval);
                // For example, after Maintain returns five seconds, ShutdownAsync still ends the
                // loop at once because it sets the signal before this check.
                if (this.ShutdownRequested)
                {
                    this.ConfirmShutdown();
                    return;
                }

                try
                {
                    var step = this.Maintain();
                    if (step.HasValue)
                    {
                        interval = step.Value;
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A false result or a throwing handler breaks out without calling
                        // ConfirmShutdown.
                        if (!this.ProcessMaintainerException(ex))
                        {
                            break;
                        }
                    }
                    catch (Exception sex)
                    {
                        Console.WriteLine("{2}.ProcessMaintainerException Occurs An Exception: {0}\nOriginal Exception: {1}", sex, ex, this.Name);
                        break;
                    }
                }
            }
        }

        protected sealed override void RequestShutdown()
        {
            this.signal.Set();
        }

        protected abstract TimeSpan? Maintain();

        protected virtual bool ProcessMaintainerException(Exception ex)
        {
            Console.WriteLine("{1}.Maintain Occured An Exception: {0}", ex, this.Name);
            return true;
        }

        readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);
    }
}
