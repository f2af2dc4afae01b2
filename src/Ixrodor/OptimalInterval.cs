/*
 * Base for an interval that Update adjusts from observed timings and Current reports.
 */
using System;


namespace Ixrodor
{
    abstract class OptimalInterval
    {
        public abstract TimeSpan Current { get; }

        public abstract bool Update(TimeSpan delay, TimeSpan worstInterval);
    }
}
