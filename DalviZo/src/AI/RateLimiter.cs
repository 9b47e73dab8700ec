/*
 * Limits outgoing model requests with per-hour and per-minute sliding windows and a per-session
 * cost cap. CheckAndRecord must be called before each request. It throws if any limit would be
 * exceeded and records the request only when all checks pass. Every member shares the timestamp
 * queue and running cost under one lock.
 */
using System;
using System.Collections.Generic;

namespace DalviZo.AI
{
    public class RateLimiter
    {
        private readonly Queue<DateTime> _requestTimestamps = new Queue<DateTime>();
        private decimal _sessionCumulativeCostUSD = 0m;
        private readonly object _lock = new object();

        public int MaxPerMinute { get; set; } = 10;
        public int MaxPerHour { get; set; } = 60;
        public decimal MaxSessionCostUSD { get; set; } = 10.0m;

        public void CheckAndRecord(decimal estimatedCostUSD)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;

                // Timestamps are queued in call order under the lock, so the oldest is at the
                // front. Any more than an hour old are dropped, which keeps the queue bounded by
                // MaxPerHour.
                while (_requestTimestamps.Count > 0 && _requestTimestamps.Peek() < now.AddHours(-1))
                {
                    _requestTimestamps.Dequeue();
                }

                if (_requestTimestamps.Count >= MaxPerHour)
                {
                    var oldestInWindow = _requestTimestamps.Peek();
                    var waitUntil = oldestInWindow.AddHours(1);
                    // The wait counts until the oldest request leaves the hour window. For
                    // example, with the oldest at 10:00:00 and now 10:59:30, the message says 30
                    // seconds.
                    var waitSec = (int)Math.Ceiling((waitUntil - now).TotalSeconds);
                    throw new RateLimitException(
                        $"Hourly rate limit ({MaxPerHour}/h) exceeded. Wait {waitSec}s.");
                }

                // The queue holds the last hour, so it is scanned and only the entries from the
                // last minute are counted.
                int recentMinuteCount = 0;
                foreach (var ts in _requestTimestamps)
                {
                    if (ts >= now.AddMinutes(-1)) recentMinuteCount++;
                }
                if (recentMinuteCount >= MaxPerMinute)
                {
                    throw new RateLimitException(
                        $"Per-minute rate limit ({MaxPerMinute}/min) exceeded. Wait at least 60 seconds.");
                }

                // A limit of zero or less turns off the cost check. Spent cost keeps adding up
                // across the session, not per window.
                if (MaxSessionCostUSD > 0)
                {
                    var projectedTotal = _sessionCumulativeCostUSD + estimatedCostUSD;
                    // The comparison is strict. With 9.50 already spent against the default limit
                    // of 10.00, an estimate of 0.50 passes while 0.60 throws.
                    if (projectedTotal > MaxSessionCostUSD)
                    {
                        throw new CostLimitException(
                            $"Session cost limit exceeded: estimated total ${projectedTotal:F2} > limit ${MaxSessionCostUSD:F2}. " +
                            $"Reset session or raise limit.");
                    }
                }

                // This point is reached only after every check passes, so a rejected call adds
                // neither a timestamp nor cost.
                _requestTimestamps.Enqueue(now);
                _sessionCumulativeCostUSD += estimatedCostUSD;
            }
        }

        /// <summary>
        /// Clears the request history as well as the cost, so the rate windows also start again.
        /// </summary>
        public void ResetSession()
        {
            lock (_lock)
            {
                _requestTimestamps.Clear();
                _sessionCumulativeCostUSD = 0m;
            }
        }

        public decimal SessionCumulativeCostUSD
        {
            get { lock (_lock) { return _sessionCumulativeCostUSD; } }
        }

        public int RequestsInLastMinute
        {
            get
            {
                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    int n = 0;
                    foreach (var ts in _requestTimestamps)
                    {
                        if (ts >= now.AddMinutes(-1)) n++;
                    }
                    return n;
                }
            }
        }
    }

    public class RateLimitException : Exception
    {
        public RateLimitException(string message) : base(message) { }
    }

    public class CostLimitException : Exception
    {
        public CostLimitException(string message) : base(message) { }
    }
}
