/*
 * Caches one value produced by a callback and reloads it once it is older than the given seconds.
 */
using System;

namespace RALVAVEX.Root.Http.Base
{
    public class TimerCache<T>
    {
        public DateTime GetTime = DateTime.MinValue;

        public T Data;

        public T Get(float seconds, Func<T> func)
        {
            // A null Data also forces a reload.
            if (DateTime.UtcNow.Subtract(this.GetTime).TotalMilliseconds >= seconds * 1000
                || this.Data == null)
            {
                this.Data = func.Invoke();
                this.GetTime = DateTime.UtcNow;
            }
            return this.Data;
        }
    }
}
