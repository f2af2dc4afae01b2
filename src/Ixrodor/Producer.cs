/*
 * Loops on the actor's thread, pulling a packet with RetrievePacket and passing it to
 * DispatchPacket until retrieval returns null. Failures in either step go to an overload of
 * ProcessProducerException, and a true result from it keeps the loop going. It leaves
 * RequestShutdown to subclasses and never calls ConfirmShutdown itself.
 */
using System;

namespace Ixrodor
{
    public abstract class Producer<T> : Actor where T : class
    {
        protected Producer()
        {
        }

        protected sealed override void Engage()
        {
            while (true)
            {
                T packet;
                try
                {
                    packet = this.RetrievePacket();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A false result, or an exception from the handler, stops the loop, after
                        // which Actor still runs FinishProcessing.
                        if (!this.ProcessProducerException(ex))
                        {
                            break;
                        }
                        // A true result retries retrieval at once, with no packet to dispatch.
                        continue;
                    }
                    catch (Exception sex)
                    {
                        Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", sex, ex, this.Name);
                        break;
                    }
                }
                // A null packet is the normal end of the loop.
                if (packet == null)
                {
                    return;
                }

                try
                {
                    this.DispatchPacket(packet);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // After a true result the loop moves on to the next retrieval; the failed
                        // packet is not retried.
                        if (!this.ProcessProducerException(packet, ex))
                        {
                            break;
                        }
                    }
                    catch (Exception sex)
                    {
                        Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", sex, ex, this.Name);
                        break;
                    }
                }
            }
        }

        protected virtual bool ProcessProducerException(Exception ex)
        {
            Console.WriteLine("{1}.RetrievePacket Occured An Exception: {0}", ex, this.Name);
            return true;
        }

        protected virtual bool ProcessProducerException(T task, Exception ex)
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
                    // Concatenation calls the packet's ToString; if that throws, a placeholder is
                    // logged instead.
                    text = task + "";
                }
                catch
                {
                    text = "(exception)";
                }
            }
            Console.WriteLine("{2}.DispatchPacket Occured An Exception:\nTask: {0}\nException: {1}", text, ex, this.Name);
            return true;
        }

        protected abstract T RetrievePacket();

        protected abstract void DispatchPacket(T packet);
    }
}
