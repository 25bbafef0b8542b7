namespace MarketPos.Data;

/// <summary>
/// Process-wide gate that lets a restore wait until all open connections are
/// closed and keeps new ones out until maintenance is over.
///
/// New connections block on a monitor while maintenance mode is on; the thread
/// that opened maintenance mode bypasses the wait so it can still use the DB.
/// </summary>
internal static class MaintenanceGate
{
    private static readonly object Sync = new();
    private static int _openLeases;
    private static bool _maintenanceMode;
    private static int _maintenanceOwnerThreadId;

    internal static void AcquireLease(TimeSpan timeout)
    {
        lock (Sync)
        {
            // The maintenance owner skips the wait so the restore can still open connections; its
            // lease is still counted.
            if (_maintenanceMode
                && Environment.CurrentManagedThreadId == _maintenanceOwnerThreadId)
            {
                _openLeases++;
                return;
            }

            // One deadline covers the whole loop, so repeated wake-ups never stretch the total
            // wait past the timeout.
            var deadline = DateTime.UtcNow + timeout;
            while (_maintenanceMode)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero || !Monitor.Wait(Sync, remaining))
                {
                    throw new TimeoutException(
                        "Veritabani bakimda (geri yukleme suruyor), tekrar deneyin.");
                }
            }

            _openLeases++;
        }
    }

    internal static void ReleaseLease()
    {
        lock (Sync)
        {
            _openLeases--;
            // Waking waiters at zero lets TryEnterMaintenance finish draining.
            if (_openLeases <= 0)
            {
                Monitor.PulseAll(Sync);
            }
        }
    }

    /// <summary>
    /// Blocks until there are no open leases and keeps new ones out until
    /// ExitMaintenance. Returns false if the wait times out (maintenance held
    /// elsewhere, or a connection that never closed).
    /// </summary>
    internal static bool TryEnterMaintenance(TimeSpan timeout)
    {
        lock (Sync)
        {
            var deadline = DateTime.UtcNow + timeout;

            // First wait out another maintenance session, sharing one deadline with the drain
            // below.
            while (_maintenanceMode)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero || !Monitor.Wait(Sync, remaining))
                {
                    return false;
                }
            }

            // Maintenance mode is set before draining so new leases block while existing ones
            // close.
            _maintenanceMode = true;
            _maintenanceOwnerThreadId = Environment.CurrentManagedThreadId;
            while (_openLeases > 0)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero || !Monitor.Wait(Sync, remaining))
                {
                    // On timeout, leave maintenance and wake blocked acquirers so they do not wait
                    // for a restore that never starts.
                    _maintenanceMode = false;
                    Monitor.PulseAll(Sync);
                    return false;
                }
            }

            return true;
        }
    }

    internal static void ExitMaintenance()
    {
        lock (Sync)
        {
            // PulseAll wakes both blocked acquirers and other TryEnterMaintenance callers.
            _maintenanceMode = false;
            Monitor.PulseAll(Sync);
        }
    }
}
