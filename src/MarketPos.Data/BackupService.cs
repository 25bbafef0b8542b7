/*
 * Creates, lists, prunes and restores AES-GCM encrypted copies of the SQLite database. Create
 * takes a VACUUM INTO snapshot into the temp folder, encrypts it into the backup directory (MPBAK2
 * with a recovery envelope when the provider returns one, MPBAK1 otherwise), then prunes down to
 * KeepCount. Restore decrypts into temp files and validates them with integrity, foreign-key,
 * application_id and schema-version checks. It migrates an older copy when needed and stages the
 * result next to the live database. It then enters MaintenanceGate, takes a safety backup through
 * Create, and swaps the staged file in. Create and Restore both run under one named mutex, and
 * Restore's call to Create acquires that mutex a second time on the same thread.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

public sealed class BackupService
{
    /// <summary>
    /// Backup names are built as Prefix + timestamp + optional "-label" + Extension; the search
    /// pattern in List repeats "marketpos-*.db" literally, so changing either constant means
    /// changing that pattern too.
    /// </summary>
    private const string Prefix = "marketpos-";
    private const string Extension = ".db";
    /// <summary>
    /// Six ASCII bytes at the very start of every container; DecryptFile and the recovery methods
    /// tell the two layouts apart by them alone.
    /// </summary>
    private const string EncryptedMagic = "MPBAK1";
    private const string EncryptedMagicV2 = "MPBAK2";
    /// <summary>
    /// AES-GCM standard sizes; with no padding the ciphertext is exactly as long as the plaintext,
    /// so an MPBAK1 file is 6 + 12 + 16 = 34 bytes longer than the database it holds.
    /// </summary>
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;
    private static readonly byte[] EncryptedMagicBytes = Encoding.ASCII.GetBytes(EncryptedMagic);
    private static readonly byte[] EncryptedMagicV2Bytes = Encoding.ASCII.GetBytes(EncryptedMagicV2);
    /// <summary>
    /// The "Local\" prefix makes the name visible to every process in the same session, so two
    /// running instances share this one lock.
    /// </summary>
    private static readonly Mutex MaintenanceLock = new(false, @"Local\MarketPos.Backup.Restore");
    private static readonly TimeSpan MaintenanceLockTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Tables and columns that EnsureRequiredSchema demands in any file being restored; column
    /// names are compared case-insensitively.
    /// </summary>
    private static readonly (string Table, string[] Columns)[] RequiredSchema =
    [
        ("schema_version", ["version"]),
        ("product", ["id", "barcode", "price_cents"]),
        ("sale", ["id", "status", "terminal_id"]),
        ("sale_line", ["id", "sale_id", "product_id"]),
        ("app_user", ["id"]),
    ];
    private readonly Database database;
    private readonly string backupDirectory;
    private readonly string databasePath;
    /// <summary>
    /// Called each time a key is needed rather than once at construction; the returned bytes go
    /// straight to AesGcm, which only accepts 16-, 24- or 32-byte keys.
    /// </summary>
    private readonly Func<byte[]> encryptionKeyProvider;
    /// <summary>
    /// When this is null, or it returns null, backups are written in the MPBAK1 layout without a
    /// recovery envelope.
    /// </summary>
    private readonly Func<byte[]?>? recoveryEnvelopeProvider;

    /// <summary>
    /// Prune keeps this many newest files by last write time; with the default 30 and 32 files
    /// present, the two oldest are deleted.
    /// </summary>
    public int KeepCount { get; set; } = 30;

    public BackupService(Database database, Func<byte[]> encryptionKeyProvider, Func<byte[]?>? recoveryEnvelopeProvider = null)
        : this(database, AppPaths.BackupDirectory, AppPaths.DatabasePath, encryptionKeyProvider, recoveryEnvelopeProvider)
    {
    }

    public BackupService(Database database, string backupDirectory, string databasePath, Func<byte[]> encryptionKeyProvider, Func<byte[]?>? recoveryEnvelopeProvider = null)
    {
        this.database = database;
        this.backupDirectory = backupDirectory;
        this.databasePath = databasePath;
        // Only the key provider is null-checked; the other arguments are stored as given.
        this.encryptionKeyProvider = encryptionKeyProvider ?? throw new ArgumentNullException(nameof(encryptionKeyProvider));
        this.recoveryEnvelopeProvider = recoveryEnvelopeProvider;
    }

    // An abandoned mutex still hands ownership to the caller, so it counts as acquired.
    private static bool AcquireMaintenanceLock()
    {
        try
        {
            // Waits up to 30 seconds and returns false on timeout. A Mutex is re-entrant for its
            // owning thread, so each successful wait must be paired with its own ReleaseMutex.
            return MaintenanceLock.WaitOne(MaintenanceLockTimeout);
        }
        catch (AbandonedMutexException)
        {
            return true;
        }
    }

    // Produces a plaintext snapshot first, encrypts it into the actual backup
    // file and deletes the plaintext snapshot again before returning.
    public BackupInfo Create(string? label = null)
    {
        Directory.CreateDirectory(backupDirectory);
        // Stamps have one-second resolution, so two calls with the same label in the same second
        // get the same name and EncryptFile replaces the first file with the second.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Safe drops every character other than ASCII letters, digits, '-' and '_', so a label "a
        // b/c" becomes "abc".
        var file = label is null ? $"{Prefix}{stamp}{Extension}" : $"{Prefix}{stamp}-{Safe(label)}{Extension}";
        var path = Path.Combine(backupDirectory, file);

        // The maintenance lock covers the whole snapshot -> encrypt -> prune span
        // and is released in the finally below; if another backup/restore holds it
        // past the timeout, this call fails with a TimeoutException.
        if (!AcquireMaintenanceLock())
        {
            // Thrown before the try, so the finally that releases the mutex only runs once the
            // lock is actually held.
            throw new TimeoutException("Baska bir bakim/geri yukleme islemi surüyor, tekrar deneyin.");
        }
        // GUID-named plaintext in the system temp folder; the finally removes it on success and
        // failure alike.
        var tempPlain = Path.Combine(Path.GetTempPath(), $"{Prefix}create-plain-{Guid.NewGuid():N}{Extension}");
        try
        {
            // VACUUM INTO on the live database builds a clean, WAL-free
            // plaintext snapshot of the committed state.
            using (var connection = database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // VACUUM INTO takes the target as an SQL string literal, so single quotes in the
                // path are doubled to keep it one literal.
                command.CommandText = "VACUUM INTO '" + tempPlain.Replace("'", "''") + "'";
                command.ExecuteNonQuery();
            }

            // One key is fetched per backup; the plaintext snapshot is never written into the
            // backup directory.
            EncryptWithOptionalRecovery(tempPlain, path, encryptionKeyProvider());

            // Prune runs after the new file exists, so the new backup counts as one of the
            // KeepCount survivors.
            Prune();
            var info = new FileInfo(path);
            // Returns CreationTime, while List reports LastWriteTime for the same file.
            return new BackupInfo(path, info.CreationTime, info.Length);
        }
        finally
        {
            MaintenanceLock.ReleaseMutex();
            try { if (File.Exists(tempPlain)) File.Delete(tempPlain); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Returns null when skipped. Any backup written today counts, including labelled and
    /// pre-restore ones, because only the newest file's local date is compared.
    /// </summary>
    public BackupInfo? CreateDailyIfNeeded()
    {
        var today = DateTime.Now.Date;
        var latest = List().FirstOrDefault();
        if (latest is not null && latest.CreatedAt.Date >= today) return null;
        return Create("gunluk");
    }

    public List<BackupInfo> List()
    {
        if (!Directory.Exists(backupDirectory)) return [];
        // Newest first by LastWriteTime; CreateDailyIfNeeded takes the first entry and Prune skips
        // the first KeepCount, so both rely on this order.
        return Directory.GetFiles(backupDirectory, "marketpos-*.db")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime)
            .Select(file => new BackupInfo(file.FullName, file.LastWriteTime, file.Length))
            .ToList();
    }

    // Decryption, validation and migration all happen on private copies; nothing
    // is written next to the live database until the prepared file is complete,
    // and the apply itself is a File.Replace of the staged file.
    public string Restore(string backupPath)
    {
        // Returns the path of the safety backup taken from the live database just before it is
        // replaced.
        if (!File.Exists(backupPath)) throw new FileNotFoundException("Yedek dosyasi bulunamadi.", backupPath);

        var tempPlain = Path.Combine(Path.GetTempPath(), $"{Prefix}restore-decrypted-{Guid.NewGuid():N}{Extension}");
        int sourceSchemaVersion;
        try
        {
            DecryptFile(backupPath, tempPlain, encryptionKeyProvider());
            // Sidecars are only looked up next to the backup; Create writes none, but the fallback
            // in CreateSafetyBackup can, and they are decrypted with the same key.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var srcSidecar = backupPath + suffix;
                if (File.Exists(srcSidecar))
                    DecryptFile(srcSidecar, tempPlain + suffix, encryptionKeyProvider());
            }
            // Runs before the mutex is taken; the returned value is the highest recorded schema
            // version and drives the branch choice below.
            sourceSchemaVersion = EnsureValidSqliteFile(tempPlain);
        }
        catch
        {
            // Pooled connections from the validation above would keep handles on the temp files,
            // and the deletes below would then fail on Windows.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var tempPath in new[] { tempPlain, tempPlain + "-wal", tempPlain + "-shm" })
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (IOException) { }
            }
            throw;
        }

        // The staged file is created next to the live database so the final
        // File.Replace stays on the same volume.
        var databaseDirectory = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
        // GUID-named so concurrent or leftover staging files never collide; the finally deletes it
        // unless File.Replace or File.Move has already consumed it.
        var staged = Path.Combine(databaseDirectory, $"{Prefix}restore-staging-{Guid.NewGuid():N}{Extension}");
        // A temp copy of the decrypted source, created only when the source needs
        // migrating; the migration runs on this copy, never on the live database.
        string? migrationTempCopy = null;

        // Cross-process mutex shared by Create and Restore so a second running
        // instance cannot race a backup or restore; the wait is bounded so a stuck
        // owner yields a TimeoutException instead of a hang.
        bool mutexAcquired = false;

        // Set only after TryEnterMaintenance succeeds, so the finally exits the gate only when it
        // was entered.
        bool maintenanceGateEntered = false;
        try
        {
            Directory.CreateDirectory(databaseDirectory);
            // Decryption and validation above run without the lock, so only the migrate, stage and
            // apply steps block other backups and restores.
            mutexAcquired = AcquireMaintenanceLock();
            if (!mutexAcquired) throw new TimeoutException("Baska bir bakim/geri yukleme islemi surüyor, tekrar deneyin.");

            if (sourceSchemaVersion < Migrations.CurrentVersion)
            {
                migrationTempCopy = Path.Combine(Path.GetTempPath(), $"{Prefix}restore-migrate-{Guid.NewGuid():N}{Extension}");
                // Migration works on a copy, so tempPlain stays exactly as decrypted; both are
                // removed in the finally.
                File.Copy(tempPlain, migrationTempCopy, overwrite: true);
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var staleSidecar = tempPlain + suffix;
                    if (File.Exists(staleSidecar))
                        File.Copy(staleSidecar, migrationTempCopy + suffix, overwrite: true);
                }

                var migrationDatabase = new Database(migrationTempCopy);
                migrationDatabase.Migrate();
                using var connection = migrationDatabase.OpenConnection();
                using var command = connection.CreateCommand();
                // VACUUM INTO from the migrated copy gives a single flat staged file with any WAL
                // content folded in.
                command.CommandText = "VACUUM INTO '" + staged.Replace("'", "''") + "'";
                command.ExecuteNonQuery();
            }
            else if (File.Exists(tempPlain + "-wal") || File.Exists(tempPlain + "-shm"))
            {
                // VACUUM INTO folds data still sitting in the source's WAL into
                // a single flat target file without sidecars.
                using var connection = new Database(tempPlain).OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "VACUUM INTO '" + staged.Replace("'", "''") + "'";
                command.ExecuteNonQuery();
            }
            else
            {
                // Source is already current and has no sidecars, so a plain copy
                // is equivalent to another VACUUM INTO pass.
                File.Copy(tempPlain, staged, overwrite: true);
            }
            // The staged file must carry exactly the full known version list: with known versions
            // [1,2,3], a staged file recording [1,2] is rejected here.
            EnsureValidSqliteFile(staged, requireCurrentSchema: true);

            // Enter maintenance only after the prepare work is done, with a
            // bounded wait for open connections to close.
            if (!MaintenanceGate.TryEnterMaintenance(MaintenanceLockTimeout))
            {
                throw new TimeoutException("Veritabanina acik baglantilar zamaninda kapanmadi, geri yukleme yapilamadi.");
            }
            maintenanceGateEntered = true;

            // Apply. The pre-restore safety snapshot of the live database is taken
            // here, only after the prepare above succeeded.
            var safetyBackup = CreateSafetyBackup();

            // Moving the live sidecars aside and replacing the database belong
            // together: if the replace fails, the moved sidecars are put back.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            var movedAsideLiveSidecars = new List<(string OriginalPath, string TempPath)>();
            try
            {
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var liveSidecar = databasePath + suffix;
                    if (!File.Exists(liveSidecar)) continue;
                    // The sidecars are moved aside rather than deleted, so the rollback below can
                    // put them back if the replace fails.
                    var safekeepPath = liveSidecar + $".oldsidecar-{Guid.NewGuid():N}";
                    File.Move(liveSidecar, safekeepPath);
                    movedAsideLiveSidecars.Add((liveSidecar, safekeepPath));
                }
                if (File.Exists(databasePath))
                {
                    // File.Replace needs an existing destination; on a first run with no live
                    // database, a plain move is used instead.
                    File.Replace(staged, databasePath, null);
                }
                else
                {
                    File.Move(staged, databasePath);
                }
            }
            catch
            {
                // rollback: put the already-moved-aside live sidecars back so
                // the caller sees the original pre-restore file set
                foreach (var (originalPath, safekeepPath) in movedAsideLiveSidecars)
                {
                    // A sidecar is put back only if its original slot is still empty, so nothing
                    // created meanwhile is overwritten; failures are swallowed so the original
                    // exception still propagates.
                    try { if (File.Exists(safekeepPath) && !File.Exists(originalPath)) File.Move(safekeepPath, originalPath); }
                    catch (IOException) { }
                }
                throw;
            }

            // apply succeeded - the old live sidecars are no longer needed
            foreach (var (_, safekeepPath) in movedAsideLiveSidecars)
                DeleteTempSnapshot(safekeepPath);

            return safetyBackup;
        }
        finally
        {
            // Cleanup order: pools cleared, gate left, staging and temp files deleted, and the
            // mutex released last, so no other instance starts before this one's files are gone.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (maintenanceGateEntered) MaintenanceGate.ExitMaintenance();
            try { if (File.Exists(staged)) File.Delete(staged); }
            catch (IOException) { }
            if (migrationTempCopy is not null)
            {
                foreach (var tempPath in new[] { migrationTempCopy, migrationTempCopy + "-wal", migrationTempCopy + "-shm" })
                {
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                    catch (IOException) { }
                }
            }
            foreach (var tempPath in new[] { tempPlain, tempPlain + "-wal", tempPlain + "-shm" })
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (IOException) { }
            }
            // False when acquisition timed out, in which case no ReleaseMutex is owed.
            if (mutexAcquired) MaintenanceLock.ReleaseMutex();
        }
    }

    // Takes the pre-restore safety backup. If the normal backup fails, the raw
    // copies of the live database and its sidecars are encrypted the same way as
    // any backup; if there was no live database to copy, an empty placeholder
    // file is written instead.
    private string CreateSafetyBackup()
    {
        // Raw copies are taken before Create runs, so the fallback still has data if Create fails;
        // they are made even when Create succeeds and are always deleted in the finally.
        string? snapshotDb = null;
        string? snapshotWal = null;
        string? snapshotShm = null;
        try
        {
            if (File.Exists(databasePath))
            {
                snapshotDb = Path.Combine(Path.GetTempPath(), $"{Prefix}db-snapshot-{Guid.NewGuid():N}");
                File.Copy(databasePath, snapshotDb, overwrite: true);
            }
            if (File.Exists(databasePath + "-wal"))
            {
                snapshotWal = Path.Combine(Path.GetTempPath(), $"{Prefix}wal-snapshot-{Guid.NewGuid():N}");
                File.Copy(databasePath + "-wal", snapshotWal, overwrite: true);
            }
            if (File.Exists(databasePath + "-shm"))
            {
                snapshotShm = Path.Combine(Path.GetTempPath(), $"{Prefix}shm-snapshot-{Guid.NewGuid():N}");
                File.Copy(databasePath + "-shm", snapshotShm, overwrite: true);
            }
            // A normal encrypted backup under the label "geri-yukleme-oncesi"; it is also subject
            // to Prune like any other backup.
            return Create("geri-yukleme-oncesi").Path;
        }
        catch (Exception)
        {
            Directory.CreateDirectory(backupDirectory);
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The name matches List's pattern, so the fallback file is listed and pruned like any
            // backup; its sidecars use the same "-wal" and "-shm" suffixes that Restore looks for
            // next to a backup.
            var path = Path.Combine(backupDirectory, $"{Prefix}{stamp}-geri-yukleme-oncesi-bozuk.db");
            if (snapshotDb is not null)
            {
                // One key for all three files; each EncryptWithOptionalRecovery call queries the
                // envelope provider again.
                var key = encryptionKeyProvider();
                EncryptWithOptionalRecovery(snapshotDb, path, key);
                if (snapshotWal is not null) EncryptWithOptionalRecovery(snapshotWal, path + "-wal", key);
                if (snapshotShm is not null) EncryptWithOptionalRecovery(snapshotShm, path + "-shm", key);
            }
            else
            {
                // With no live database there is nothing to keep; restoring this zero-length file
                // fails in DecryptFile with the unrecognized-format error.
                File.WriteAllBytes(path, []);
            }
            return path;
        }
        finally
        {
            DeleteTempSnapshot(snapshotDb);
            DeleteTempSnapshot(snapshotWal);
            DeleteTempSnapshot(snapshotShm);
        }
    }

    /// <summary>
    /// Loads the whole file into memory and writes magic | nonce | tag | ciphertext, so a 4096-byte
    /// database becomes a 4130-byte backup.
    /// </summary>
    internal static void EncryptFile(string sourcePath, string destPath, byte[] key)
    {
        var plaintext = File.ReadAllBytes(sourcePath);
        // A fresh random nonce on every call, since GCM must never reuse a nonce with the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var tag = new byte[TagSizeBytes];
        var ciphertext = new byte[plaintext.Length];
        using (var aes = new AesGcm(key, TagSizeBytes)) aes.Encrypt(nonce, plaintext, ciphertext, tag);
        // The container is written to a unique temp file beside the destination and then swapped
        // in, so destPath holds either its previous content or a complete new container; CreateNew
        // fails rather than reuse an existing temp name.
        var temporary = destPath + "." + Guid.NewGuid().ToString("N") + ".enc-tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(EncryptedMagicBytes);
                stream.Write(nonce);
                stream.Write(tag);
                stream.Write(ciphertext);
                // Flushed to disk before the rename so the swapped-in file is not left with
                // unwritten data.
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(destPath))
            {
                File.Replace(temporary, destPath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporary, destPath);
            }
        }
        finally
        {
            // The temp file only remains here when writing or swapping failed.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
        }
    }

    // Same layout as EncryptFile, but with the MPBAK2 magic and an embedded
    // 82-byte recovery envelope between the magic and the nonce.
    internal static void EncryptFileWithRecovery(string sourcePath, string destPath, byte[] key, byte[] kurtarmaZarfi)
    {
        // Checked before any work; an MPBAK2 header is 6 + 82 + 12 + 16 = 116 bytes before the
        // ciphertext.
        if (kurtarmaZarfi.Length != KurtarmaAnahtari.ZarfBoyutu)
        {
            throw new ArgumentException("Kurtarma zarfi beklenen boyutta degil.", nameof(kurtarmaZarfi));
        }
        var plaintext = File.ReadAllBytes(sourcePath);
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var tag = new byte[TagSizeBytes];
        var ciphertext = new byte[plaintext.Length];
        using (var aes = new AesGcm(key, TagSizeBytes)) aes.Encrypt(nonce, plaintext, ciphertext, tag);
        var temporary = destPath + "." + Guid.NewGuid().ToString("N") + ".enc-tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(EncryptedMagicV2Bytes);
                // The envelope is stored exactly as supplied, uncompressed and outside the GCM
                // payload.
                stream.Write(kurtarmaZarfi);
                stream.Write(nonce);
                stream.Write(tag);
                stream.Write(ciphertext);
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(destPath))
            {
                File.Replace(temporary, destPath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporary, destPath);
            }
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
        }
    }

    private void EncryptWithOptionalRecovery(string sourcePath, string destPath, byte[] key)
    {
        // The provider is invoked per file, so a backup with sidecars asks it once for each file
        // it writes.
        var recoveryEnvelope = recoveryEnvelopeProvider?.Invoke();
        if (recoveryEnvelope is not null)
        {
            EncryptFileWithRecovery(sourcePath, destPath, key, recoveryEnvelope);
            return;
        }
        EncryptFile(sourcePath, destPath, key);
    }

    internal static void DecryptFile(string sourcePath, string destPath, byte[] key)
    {
        var fileBytes = File.ReadAllBytes(sourcePath);
        // MPBAK2 = MPBAK1 layout plus an embedded 82-byte recovery envelope
        // right after the magic; it is checked first.
        if (fileBytes.Length >= EncryptedMagicV2Bytes.Length
            && fileBytes.AsSpan(0, EncryptedMagicV2Bytes.Length).SequenceEqual(EncryptedMagicV2Bytes))
        {
            // With the constants here, any MPBAK2 file shorter than 116 bytes is rejected before
            // slicing.
            var minLength = EncryptedMagicV2Bytes.Length + KurtarmaAnahtari.ZarfBoyutu + NonceSizeBytes + TagSizeBytes;
            if (fileBytes.Length < minLength)
            {
                throw new InvalidDataException("Yedek dosyasi taninan sifreli MarketPos formatinda degil (MPBAK2 govdesi eksik): " + sourcePath);
            }
            // The envelope bytes are skipped here; payload decryption only needs the nonce, tag
            // and ciphertext that follow them.
            var offset = EncryptedMagicV2Bytes.Length + KurtarmaAnahtari.ZarfBoyutu;
            var nonce = fileBytes.AsSpan(offset, NonceSizeBytes);
            offset += NonceSizeBytes;
            var tag = fileBytes.AsSpan(offset, TagSizeBytes);
            offset += TagSizeBytes;
            var ciphertext = fileBytes.AsSpan(offset);
            DecryptPayload(sourcePath, destPath, key, nonce, tag, ciphertext);
            return;
        }
        // 34 bytes: anything shorter, or with different leading bytes, is not an MPBAK1 container.
        var minMpbak1Length = EncryptedMagicBytes.Length + NonceSizeBytes + TagSizeBytes;
        if (fileBytes.Length < minMpbak1Length
            || !fileBytes.AsSpan(0, EncryptedMagicBytes.Length).SequenceEqual(EncryptedMagicBytes))
        {
            // A plaintext backup from before encryption (standard SQLite header)
            // is rejected with its own message, separate from unknown files.
            ReadOnlySpan<byte> sqliteHeader = "SQLite format 3\0"u8;
            // "SQLite format 3" plus a NUL byte is the standard 16-byte header of an SQLite file,
            // used to give plaintext backups their own error.
            if (fileBytes.Length >= sqliteHeader.Length && fileBytes.AsSpan(0, sqliteHeader.Length).SequenceEqual(sqliteHeader))
            {
                throw new InvalidDataException("Bu S4-ONCESI (duz metin, sifrelenmemis) eski bir MarketPos yedegi - artik desteklenmiyor, guvenlik nedeniyle sifreli formata gecildi: " + sourcePath);
            }
            throw new InvalidDataException("Yedek dosyasi taninan sifreli MarketPos formatinda degil: " + sourcePath);
        }
        // MPBAK1 slices: nonce at bytes 6–17, tag at 18–33, ciphertext from byte 34 to the end.
        var mpbak1Offset = EncryptedMagicBytes.Length;
        var mpbak1Nonce = fileBytes.AsSpan(mpbak1Offset, NonceSizeBytes);
        mpbak1Offset += NonceSizeBytes;
        var mpbak1Tag = fileBytes.AsSpan(mpbak1Offset, TagSizeBytes);
        mpbak1Offset += TagSizeBytes;
        var mpbak1Ciphertext = fileBytes.AsSpan(mpbak1Offset);
        DecryptPayload(sourcePath, destPath, key, mpbak1Nonce, mpbak1Tag, mpbak1Ciphertext);
    }

    // Returns the 82-byte recovery envelope embedded in an MPBAK2 container.
    public static byte[] ExtractRecoveryEnvelope(string sourcePath)
    {
        var fileBytes = File.ReadAllBytes(sourcePath);
        // Same 116-byte minimum and magic check as DecryptFile's MPBAK2 branch; an MPBAK1 file
        // throws instead of returning an empty envelope.
        var minLength = EncryptedMagicV2Bytes.Length + KurtarmaAnahtari.ZarfBoyutu + NonceSizeBytes + TagSizeBytes;
        if (fileBytes.Length < minLength
            || !fileBytes.AsSpan(0, EncryptedMagicV2Bytes.Length).SequenceEqual(EncryptedMagicV2Bytes))
        {
            throw new InvalidDataException("Bu yedekte gomulu bir kurtarma zarfi yok (MPBAK2 degil): " + sourcePath);
        }
        // Bytes 6 through 87 are returned as a new array.
        return fileBytes.AsSpan(EncryptedMagicV2Bytes.Length, KurtarmaAnahtari.ZarfBoyutu).ToArray();
    }

    // Same as DecryptFile for an MPBAK2 container, but the payload key comes
    // from the embedded recovery envelope and the user's recovery code.
    public static void DecryptFileWithRecoveryCode(string sourcePath, string destPath, string kurtarmaKodu)
    {
        var fileBytes = File.ReadAllBytes(sourcePath);
        var minLength = EncryptedMagicV2Bytes.Length + KurtarmaAnahtari.ZarfBoyutu + NonceSizeBytes + TagSizeBytes;
        if (fileBytes.Length < minLength
            || !fileBytes.AsSpan(0, EncryptedMagicV2Bytes.Length).SequenceEqual(EncryptedMagicV2Bytes))
        {
            throw new InvalidDataException("Bu yedekte gomulu bir kurtarma zarfi yok (MPBAK2 degil): " + sourcePath);
        }
        var offset = EncryptedMagicV2Bytes.Length;
        var zarf = fileBytes.AsSpan(offset, KurtarmaAnahtari.ZarfBoyutu).ToArray();
        offset += KurtarmaAnahtari.ZarfBoyutu;
        // The key comes from the code and envelope instead of the key provider; if it does not
        // match the payload, the tag check in DecryptPayload rejects it as InvalidDataException.
        var key = KurtarmaAnahtari.GeriYukle(kurtarmaKodu, zarf);
        var nonce = fileBytes.AsSpan(offset, NonceSizeBytes);
        offset += NonceSizeBytes;
        var tag = fileBytes.AsSpan(offset, TagSizeBytes);
        offset += TagSizeBytes;
        var ciphertext = fileBytes.AsSpan(offset);
        DecryptPayload(sourcePath, destPath, key, nonce, tag, ciphertext);
    }

    // Shared tail of MPBAK1 and MPBAK2 decryption - an authentication failure
    // (wrong key or tampered file) becomes an InvalidDataException before any
    // plaintext reaches the destination.
    private static void DecryptPayload(
        string sourcePath,
        string destPath,
        byte[] key,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> tag,
        ReadOnlySpan<byte> ciphertext)
    {
        // GCM output has the same length as its input, so the buffer is sized from the ciphertext.
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagSizeBytes);
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("Yedek dosyasi cozulemedi (anahtar yanlis veya dosya bozuk/degistirilmis): " + sourcePath, ex);
        }
        // Reached only after the tag verified; File.WriteAllBytes overwrites any existing file at
        // destPath.
        File.WriteAllBytes(destPath, plaintext);
    }

    /// <summary>
    /// Best-effort cleanup: a null or missing path is ignored, and IO and access errors are
    /// swallowed so callers' finally blocks never throw from here.
    /// </summary>
    private static void DeleteTempSnapshot(string? path)
    {
        if (path is null || !File.Exists(path)) return;
        try
        {
            // normalize the file's attributes before deleting it - a ReadOnly
            // file would otherwise make File.Delete throw
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Prune()
    {
        // Skip over the newest-first list leaves the oldest files; a KeepCount of 0 or less
        // deletes every listed backup, including the one just written.
        foreach (var old in List().Skip(KeepCount))
        {
            // Only IOException is swallowed; any other exception ends pruning and propagates to
            // Create.
            try { File.Delete(old.Path); }
            catch (IOException) { }
        }
    }

    private static string Safe(string label) => new(label.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_').ToArray());

    // Full `PRAGMA integrity_check` (no row limit), then foreign keys,
    // application_id and the required schema, and finally a read of the main
    // application tables to catch page-level damage.
    private static int EnsureValidSqliteFile(string path, bool requireCurrentSchema = false)
    {
        // Read-only mode means validation never writes to the file being checked.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
        };
        var connectionString = builder.ToString();
        try
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA integrity_check";
                // integrity_check yields the single row "ok" when clean; otherwise ExecuteScalar
                // returns only the first reported problem, which goes into the message.
                var result = (string)command.ExecuteScalar()!;
                if (result != "ok")
                {
                    throw new InvalidDataException("Yedek dosyasi bozuk (integrity_check: " + result + "): " + path);
                }
            }
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA foreign_key_check";
                using var reader = command.ExecuteReader();
                // foreign_key_check returns one row per violating reference, so any row at all
                // fails validation.
                if (reader.Read())
                {
                    throw new InvalidDataException("Yedek dosyasinda referans butunlugu ihlali var: " + path);
                }
            }
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA application_id";
                var applicationId = Convert.ToInt64(command.ExecuteScalar());
                // An application_id of 0 (never set) is accepted; any other value must equal
                // Database.ApplicationId.
                if (applicationId != 0 && applicationId != Database.ApplicationId)
                {
                    throw new InvalidDataException($"Yedek dosyasi MarketPos'a ait degil (application_id: {applicationId}): {path}");
                }
            }
            var schemaVersion = EnsureRequiredSchema(connection, path, requireCurrentSchema);
            try
            {
                using var command = connection.CreateCommand();
                // COUNT(*) has to walk each table's pages, so damage there surfaces as a
                // SqliteException; the counts themselves are discarded.
                command.CommandText = "SELECT COUNT(*) FROM product";
                command.ExecuteScalar();
                command.CommandText = "SELECT COUNT(*) FROM sale";
                command.ExecuteScalar();
            }
            catch (SqliteException ex)
            {
                throw new InvalidDataException("Yedek dosyasinda uygulama-seviyesi okuma basarisiz: " + path, ex);
            }
            return schemaVersion;
        }
        catch (SqliteException ex)
        {
            // Only SqliteException is converted here; the InvalidDataExceptions thrown above pass
            // through with their own messages.
            throw new InvalidDataException("Yedek dosyasi gecerli bir SQLite veritabani degil: " + path, ex);
        }
    }

    // The backup's recorded versions must be a gap-free prefix of Migrations.All
    // and may not go beyond the newest version this build knows; after
    // migration they must match the full current set.
    private static int EnsureRequiredSchema(SqliteConnection connection, string path, bool requireCurrentSchema)
    {
        foreach (var (table, columns) in RequiredSchema)
        {
            var actualColumns = TableColumns(connection, table);
            if (actualColumns.Count == 0)
                throw new InvalidDataException("Yedek dosyasinda zorunlu tablo eksik (" + table + "): " + path);
            foreach (var column in columns)
            {
                if (!actualColumns.Contains(column))
                    throw new InvalidDataException($"Yedek dosyasinda zorunlu kolon eksik ({table}.{column}): {path}");
            }
        }

        var backupVersions = new List<int>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT version FROM schema_version ORDER BY version";
            using var reader = command.ExecuteReader();
            while (reader.Read()) backupVersions.Add(reader.GetInt32(0));
        }
        if (backupVersions.Count == 0)
            throw new InvalidDataException("Yedek dosyasinda uygulanmis migration yok (schema_version bos): " + path);

        // The last entry of Migrations.All is treated as the highest known version. With known
        // [1,2,3,4]: a backup recording [1,2] passes and returns 2, [1,2,5] fails as a future
        // version, and [1,3] or [1,1] fails the prefix check.
        var knownVersions = Migrations.All.Select(m => m.Version).ToArray();
        var maxKnown = knownVersions.Length == 0 ? 0 : knownVersions[^1];
        if (backupVersions.Any(v => v > maxKnown))
            throw new InvalidDataException(
                $"Yedek dosyasi bu uygulamanin desteklemedigi GELECEK bir surumden " +
                $"(yedek surumu: {backupVersions[^1]}, desteklenen en yuksek: {maxKnown}): {path}");
        var expectedPrefix = knownVersions.Take(backupVersions.Count);
        if (!backupVersions.SequenceEqual(expectedPrefix))
            throw new InvalidDataException(
                $"Yedek dosyasinin schema_version kayitlari Migrations.All ile tutarli, " +
                $"BOSLUKSUZ bir onek degil (migration BOSLUGU/duzensizligi — uygulanan: " +
                $"[{string.Join(",", backupVersions)}]): {path}");
        if (requireCurrentSchema && !backupVersions.SequenceEqual(knownVersions))
        {
            throw new InvalidDataException(
                $"Goc SONRASI beklenen TAM guncel kumeyle eslesmiyor " +
                $"(uygulanan: [{string.Join(",", backupVersions)}], beklenen TAM kume: " +
                $"[{string.Join(",", knownVersions)}]): {path}");
        }
        // The highest recorded version; Restore compares it with Migrations.CurrentVersion to
        // decide whether to migrate.
        return backupVersions[^1];
    }

    private static HashSet<string> TableColumns(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info('" + table + "')";
        using var reader = command.ExecuteReader();
        // Column 1 of table_info is the column name; the set ignores case so RequiredSchema
        // entries match regardless of casing.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) columns.Add(reader.GetString(1));
        return columns;
    }
}
