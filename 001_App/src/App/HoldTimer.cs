namespace App
{
    /// <summary>
    /// Tells whether a condition has been held without a break for two minutes. Any report of
    /// held = false ends the hold; the next held report starts a new one.
    /// </summary>
    internal sealed class HoldTimer
    {
        private const long Hold = 120000;
        private long start = -1;

        public bool HasHeldFor(bool held, long nowMs)
        {
            if (!held) { start = -1; return false; }
            if (start < 0) start = nowMs;
            return nowMs - start >= Hold;
        }
    }
}
