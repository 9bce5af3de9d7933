using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelraRel {

    /// Hoeveel connecties er tegelijk open mogen zijn (het niveau van de lat),
    /// en hoeveel er nu mogen openen (een semafoor). Gaat de lat omlaag, dan
    /// houden we vrijgekomen plekken in in plaats van ze terug te geven.
    internal sealed class Verbindingen {
        /// <summary>
        /// The semaphore is built with Start free slots and a ceiling of Max, so the number of free
        /// and held-back slots together can never exceed Max.
        /// </summary>
        public const int Start = 16, Stap = 8, Max = 64;

        private readonly SemaphoreSlim sem = new SemaphoreSlim(Start, Max);
        private int open = Start;
        private int inhouden;   // mag-openen die we inhouden na een sluiting

        public int Open { get { return Volatile.Read(ref open); } }

        public Task WachtAsync(CancellationToken stop) { return sem.WaitAsync(stop); }

        /// Een verbinding is dicht: eerst een ingehouden plek afboeken, anders
        /// de plek teruggeven aan de semafoor.
        public void GeefTerug() {
            // Taking one held-back slot uses a compare-and-swap loop, so two closings that race
            // can never both take the last one. The semaphore is released only when nothing is
            // held back.
            int n;
            do {
                n = Volatile.Read(ref inhouden);
                if (n <= 0) { sem.Release(); return; }
            } while (Interlocked.CompareExchange(ref inhouden, n - 1, n) != n);
        }

        /// <summary>
        /// Lowering the limit does not pull slots out of the semaphore. Instead, the next n returns
        /// are swallowed. For example, with 16 open and Minder(8), the next 8 GeefTerug calls
        /// release nothing.
        /// </summary>
        public void Minder(int n) { Interlocked.Add(ref open, -n); Interlocked.Add(ref inhouden, n); }

        /// <summary>
        /// Raising the limit first cancels any holding back, and only the rest goes to the
        /// semaphore. If 5 slots are held back and Erbij(8) is called, 5 are cancelled and 3 are
        /// released.
        /// </summary>
        public void Erbij(int n) {
            Interlocked.Add(ref open, n);
            while (n > 0) { // eerst het inhouden opheffen, dan de wachtrij
                int k = Volatile.Read(ref inhouden);
                if (k <= 0) break;
                int g = Math.Min(k, n);
                // If the compare-and-swap loses a race, n stays the same and the loop reads
                // inhouden again.
                if (Interlocked.CompareExchange(ref inhouden, k - g, k) == k) n -= g;
            }
            // Releasing more than Max allows throws SemaphoreFullException, so Erbij calls must
            // stay balanced with the earlier Minder calls.
            if (n > 0) sem.Release(n);
        }
    }

    /// Tokens per seconde, en geen meer. Het tegoed is hooguit een kwart
    /// seconde, zodat een lange stilte geen burst geeft.
    internal sealed class Smoor {
        private readonly object slot = new object();
        private long laatste = System.Diagnostics.Stopwatch.GetTimestamp();
        private double tegoed;

        /// <summary>
        /// A limit of zero or less means no throttling. The credit can go negative, and a later
        /// caller then pays off the debt.
        /// </summary>
        public Task WachtAsync(int n, long limiet, CancellationToken stop) {
            if (limiet <= 0) return Task.CompletedTask;
            double wacht;
            lock (slot) {
                long nu = System.Diagnostics.Stopwatch.GetTimestamp();
                // The credit grows by the elapsed time multiplied by the limit. With a limit of
                // 1000 and 0.1 s elapsed, it grows by 100, but it never goes above 250.
                tegoed = Math.Min(limiet / 4.0,
                    tegoed + (nu - laatste) * (double)limiet / System.Diagnostics.Stopwatch.Frequency);
                laatste = nu;
                tegoed -= n;
                // The wait is the debt divided by the limit. A debt of 500 tokens at a limit of
                // 1000 means waiting 0.5 s.
                wacht = tegoed < 0 ? -tegoed / limiet : 0;
            }
            if (wacht <= 0) return Task.CompletedTask;
            // A single wait is capped at 30 s. The debt stays in tegoed, so later calls keep
            // waiting to pay it off.
            return Task.Delay(TimeSpan.FromSeconds(Math.Min(wacht, 30)), stop);
        }
    }
}
