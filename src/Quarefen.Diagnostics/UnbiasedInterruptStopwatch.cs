using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Quarefen.Diagnostics
{
    /// <summary>
    /// Measures elapsed running time without the time the machine spends asleep or hibernating.
    /// Reads kernel32's <c>QueryUnbiasedInterruptTime</c> on Windows and the monotonic
    /// <see cref="Stopwatch.GetTimestamp"/> clock elsewhere.
    /// </summary>
    public sealed class UnbiasedInterruptStopwatch
    {
        private long elapsedTicks;
        private long startTicks;

        /// <summary>Gets whether the stopwatch is running.</summary>
        public bool IsRunning { get; private set; }

        /// <summary>Gets the total running time in milliseconds.</summary>
        public long ElapsedMilliseconds
            => (elapsedTicks + (IsRunning ? GetTicks() - startTicks : 0)) / TimeSpan.TicksPerMillisecond;

        /// <summary>Starts or resumes measuring; does nothing when already running.</summary>
        public void Start()
        {
            if (IsRunning)
                return;

            startTicks = GetTicks();
            IsRunning = true;
        }

        /// <summary>Stops measuring; does nothing when already stopped.</summary>
        public void Stop()
        {
            if (!IsRunning)
                return;

            elapsedTicks += GetTicks() - startTicks;
            IsRunning = false;
        }

        /// <summary>Stops measuring and clears the elapsed time.</summary>
        public void Reset()
        {
            elapsedTicks = 0;
            IsRunning = false;
        }

        // Current unbiased time in 100 ns units.
        private static long GetTicks()
        {
            if (OperatingSystem.IsWindows() && QueryUnbiasedInterruptTime(out ulong unbiasedTime))
                return (long)unbiasedTime;

            return (long)(Stopwatch.GetTimestamp() * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency));
        }

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);
    }
}
