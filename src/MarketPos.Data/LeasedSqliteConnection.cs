using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// A connection that holds a maintenance-gate lease; disposing it
/// releases exactly one lease even if Dispose runs more than once.
/// </summary>
internal sealed class LeasedSqliteConnection : SqliteConnection
{
    private int _released;

    public LeasedSqliteConnection(string connectionString) : base(connectionString)
    {
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            base.Dispose(disposing);
        }
        finally
        {
            // Exchange lets only the first Dispose release the lease, and the finally releases it
            // even when base disposal throws.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                MaintenanceGate.ReleaseLease();
            }
        }
    }
}
