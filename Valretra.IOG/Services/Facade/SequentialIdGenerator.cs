using System;
using System.Linq;

namespace Valretra.IOG.Services.Facade
{
    /// <summary>
    /// Sequential id generator
    /// </summary>
    class SequentialIdGenerator
    {
        #region Local members
        // Track the last ticks used in a particular time frame
        static long lastTicks = -1;

        // Sync lock for the generate method that should prevent the use of 
        // the same ticks value accidentally being used in 2 requests made at 
        // the same ticks (1 tick == 100 nano sec)
        static object sync = new Object();
        #endregion

        #region Public methods
        /// <summary>
        /// Returns unique sequential id.
        /// </summary>
        public static long NewSequentialId(long maxId)
        {
            // Track the ticks from DateTime class as a long
            var newTicks = DateTime.Now.Ticks;

            if (newTicks <= maxId) newTicks = maxId + 1;

            // Both bumps are needed: maxId keeps the result above stored ids even if the clock is
            // behind, and lastTicks keeps calls in the same tick distinct, e.g. two calls at tick
            // 500 return 500 and 501.
            lock (sync)
            {
                // Make sure the result from 2 ticks of DateTime is different
                if (newTicks <= lastTicks) newTicks = lastTicks + 1;
                // Reading and updating lastTicks inside one lock keeps concurrent callers from
                // returning the same value.
                lastTicks = newTicks;
            }

            return newTicks;
        }
        #endregion
    }
}
