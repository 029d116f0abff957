/*
 * Keeps the app's key/value settings and its upload queue in one SQLite database, reached through
 * a single connection that the constructor opens and Dispose closes. Settings go in app_state
 * through Get, Set and Delete, which also back the installation id and the organisation binding.
 * Queue rows enter through TryEnqueue, are fetched oldest-first by TakeQueued and move between
 * status strings through MarkStatus, TryRequeue and HoldQueueForOtherOrganisation. Removal paths
 * delete rows first and then delete a staged file only when no remaining row still points at it.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace BrireTo.UploadUtility.Services;

/// <summary>
/// Operational state + upload queue in SQLite (one file, easy to back up).
/// A local unique index on (organisation, content hash) prevents queueing the same file twice.
/// </summary>
public sealed class LocalStore : IDisposable
{
    /// <summary>
    /// Opened once in the constructor and shared by every method until Dispose, so the class holds
    /// no other state.
    /// </summary>
    private readonly SqliteConnection _connection;

    /// <summary>
    /// A null path falls back to AppPaths.DatabasePath. The schema script uses IF NOT EXISTS
    /// throughout, so it can run on every start against an existing file without losing data.
    /// </summary>
    public LocalStore(string? path = null)
    {
        _connection = new SqliteConnection($"Data Source={path ?? AppPaths.DatabasePath}");
        _connection.Open();

        using var cmd = _connection.CreateCommand();
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS app_state (
              key TEXT PRIMARY KEY,
              value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS upload_queue (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              organisation_id TEXT NOT NULL,
              installation_id TEXT NOT NULL,
              source_path TEXT NOT NULL,
              staged_path TEXT,
              file_name TEXT NOT NULL,
              content_hash TEXT,
              status TEXT NOT NULL,
              detected_at TEXT NOT NULL,
              last_error TEXT,
              remote_upload_id TEXT
            );
            CREATE INDEX IF NOT EXISTS upload_queue_status_idx ON upload_queue (status);
            CREATE UNIQUE INDEX IF NOT EXISTS upload_queue_hash_org_idx
              ON upload_queue (organisation_id, content_hash)
              WHERE content_hash IS NOT NULL;
            """;
        // The unique index is partial: rows with a NULL content_hash are left out, so only hashed
        // rows are deduplicated per organisation, and TryEnqueue relies on this index to reject
        // repeats.
        cmd.ExecuteNonQuery();
    }

    /// <summary>Stable per-install identifier, created on first use.</summary>
    public string GetOrCreateInstallationId()
    {
        // A missing key and a whitespace-only value are both treated as absent, so a blank stored
        // value is replaced by a fresh GUID.
        var existing = Get("installation_id");
        if (!string.IsNullOrWhiteSpace(existing)) return existing;

        var created = Guid.NewGuid().ToString();
        Set("installation_id", created);
        return created;
    }

    public string? Get(string key)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_state WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalar yields null when no row matches, and the cast then returns null, so
        // callers cannot tell a missing key from a non-text value.
        return cmd.ExecuteScalar() as string;
    }

    public void Set(string key, string value)
    {
        using var cmd = _connection.CreateCommand();
        // Upsert on the primary key: a first call inserts, later calls for the same key overwrite
        // the value.
        cmd.CommandText =
            """
            INSERT INTO app_state(key, value) VALUES ($k, $v)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value
            """;
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    public void Delete(string key)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM app_state WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the stored device/org binding (local session).
    /// </summary>
    public void ClearOrganisationBinding()
    {
        // installation_id is not in this list, so the per-install identifier survives a logout
        // while the device and organisation keys go.
        foreach (var key in new[]
                 {
                     "device_id",
                     "organisation_id",
                     "organisation_name",
                     "device_name",
                 })
            Delete(key);
    }

    /// <summary>
    /// Marks queued, failed and uploading rows that belong to another organisation as held.
    /// </summary>
    public int HoldQueueForOtherOrganisation(string newOrganisationId)
    {
        using var cmd = _connection.CreateCommand();
        // Rows in any other status, and rows already under newOrganisationId, are left as they
        // are. Example: with three queued rows for org A and one for org B, switching to B returns
        // 3 and only A's rows become held_other_org.
        cmd.CommandText =
            """
            UPDATE upload_queue
            SET status = $held
            WHERE organisation_id != $org
              AND status IN ($queued, $failed, $uploading)
            """;
        cmd.Parameters.AddWithValue("$held", "held_other_org");
        cmd.Parameters.AddWithValue("$org", newOrganisationId);
        cmd.Parameters.AddWithValue("$queued", "queued");
        cmd.Parameters.AddWithValue("$failed", "failed");
        cmd.Parameters.AddWithValue("$uploading", "uploading");
        return cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<QueueRow> ListHeld()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT id, organisation_id, file_name, status, detected_at, source_path, last_error, staged_path
            FROM upload_queue
            WHERE status = $s
            ORDER BY detected_at DESC
            """;
        cmd.Parameters.AddWithValue("$s", "held_other_org");
        return ReadQueueRows(cmd);
    }

    /// <summary>Recent intake rows, any status.</summary>
    public IReadOnlyList<QueueRow> ListRecentActivity(int limit = 40)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT id, organisation_id, file_name, status, detected_at, source_path, last_error, staged_path
            FROM upload_queue
            ORDER BY detected_at DESC
            LIMIT $limit
            """;
        cmd.Parameters.AddWithValue("$limit", limit);
        return ReadQueueRows(cmd);
    }

    /// <summary>
    /// Reads by column position, so every caller's SELECT must list columns in the order id,
    /// organisation_id, file_name, status, detected_at, source_path, last_error, staged_path.
    /// Columns 1 to 4 are read without a null check because the schema declares them NOT NULL. The
    /// FieldCount check lets a seven-column query still work, giving a null StagedPath.
    /// </summary>
    private static IReadOnlyList<QueueRow> ReadQueueRows(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        var rows = new List<QueueRow>();
        while (r.Read())
        {
            rows.Add(new QueueRow(
                r.GetInt64(0),
                r.GetString(1),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.FieldCount > 7 && !r.IsDBNull(7) ? r.GetString(7) : null));
        }

        return rows;
    }

    public void ClearHeld() => ClearByStatuses("held_other_org");

    /// <summary>Drops one removable row (by id) and its staged copy when no other row uses it.</summary>
    public bool TryRemoveQueueItem(long id)
    {
        using var statusCmd = _connection.CreateCommand();
        statusCmd.CommandText = "SELECT status, staged_path FROM upload_queue WHERE id = $id";
        statusCmd.Parameters.AddWithValue("$id", id);

        string? status;
        string? stagedPath;
        // The reader is closed in its own block before the delete runs, so the connection has no
        // open reader during the later commands.
        using (var reader = statusCmd.ExecuteReader())
        {
            if (!reader.Read())
                return false;
            status = reader.GetString(0);
            stagedPath = reader.IsDBNull(1) ? null : reader.GetString(1);
        }

        if (!QueueTenancy.CanRemoveFromActivity(status!))
            return false;

        using var deleteCmd = _connection.CreateCommand();
        deleteCmd.CommandText = "DELETE FROM upload_queue WHERE id = $id";
        deleteCmd.Parameters.AddWithValue("$id", id);
        if (deleteCmd.ExecuteNonQuery() == 0)
            return false;

        TryDeleteOrphanedStagedFile(stagedPath);
        return true;
    }

    /// <summary>
    /// Builds one placeholder per status, so two statuses produce "IN ($s0, $s1)", and the values
    /// stay parameters rather than text in the SQL. An empty array returns 0 before any SQL is
    /// built.
    /// </summary>
    public int ClearByStatuses(params string[] statuses)
    {
        if (statuses.Length == 0)
            return 0;

        var stagedPaths = new List<string>();

        // Collect staged copies before DELETE so they can be cleaned up afterwards.
        using (var selectCmd = _connection.CreateCommand())
        {
            var selectNames = statuses.Select((_, i) => $"$s{i}").ToArray();
            selectCmd.CommandText =
                $"SELECT staged_path FROM upload_queue WHERE status IN ({string.Join(", ", selectNames)})";
            for (var i = 0; i < statuses.Length; i++)
                selectCmd.Parameters.AddWithValue($"$s{i}", statuses[i]);

            using var reader = selectCmd.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                    stagedPaths.Add(reader.GetString(0));
            }
        }

        int removed;
        using (var cmd = _connection.CreateCommand())
        {
            var paramNames = statuses.Select((_, i) => $"$s{i}").ToArray();
            cmd.CommandText = $"DELETE FROM upload_queue WHERE status IN ({string.Join(", ", paramNames)})";
            for (var i = 0; i < statuses.Length; i++)
                cmd.Parameters.AddWithValue($"$s{i}", statuses[i]);

            removed = cmd.ExecuteNonQuery();
        }

        // Duplicate paths are checked once. Each check runs after the delete, so rows removed here
        // no longer count as users of the file.
        foreach (var path in stagedPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            TryDeleteOrphanedStagedFile(path);

        return removed;
    }

    /// <summary>
    /// Deletes the file only if no queue row still names it. Example: when two rows share a staged
    /// copy and one is removed, the count is 1 and the file stays; removing the second brings the
    /// count to 0 and the file is deleted.
    /// </summary>
    private void TryDeleteOrphanedStagedFile(string? stagedPath)
    {
        if (string.IsNullOrWhiteSpace(stagedPath))
            return;

        using (var countCmd = _connection.CreateCommand())
        {
            // The match is exact text equality in SQL, so a path stored with different casing
            // counts as a different file here.
            countCmd.CommandText = "SELECT COUNT(*) FROM upload_queue WHERE staged_path = $p";
            countCmd.Parameters.AddWithValue("$p", stagedPath);
            if (Convert.ToInt32(countCmd.ExecuteScalar()) > 0)
                return;
        }

        // Any failure to delete is swallowed, so cleanup never makes a row removal fail; the file
        // is simply left on disk.
        try
        {
            if (File.Exists(stagedPath))
                File.Delete(stagedPath);
        }
        catch
        {
            // Locked by another process — leave it.
        }
    }

    /// <summary>Insert a file candidate. Returns false when the file was already queued for this org.</summary>
    public bool TryEnqueue(
        string organisationId,
        string installationId,
        string sourcePath,
        string stagedPath,
        string fileName,
        string contentHash)
    {
        try
        {
            using var cmd = _connection.CreateCommand();
            // New rows always start as queued and take the current UTC time in round-trip "o"
            // format, so text ordering on detected_at follows time order.
            cmd.CommandText =
                """
                INSERT INTO upload_queue
                  (organisation_id, installation_id, source_path, staged_path, file_name, content_hash, status, detected_at)
                VALUES
                  ($org, $inst, $src, $staged, $name, $hash, $status, $at)
                """;
            cmd.Parameters.AddWithValue("$org", organisationId);
            cmd.Parameters.AddWithValue("$inst", installationId);
            cmd.Parameters.AddWithValue("$src", sourcePath);
            cmd.Parameters.AddWithValue("$staged", stagedPath);
            cmd.Parameters.AddWithValue("$name", fileName);
            cmd.Parameters.AddWithValue("$hash", contentHash);
            cmd.Parameters.AddWithValue("$status", "queued");
            cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT) // dedup
        {
            return false;
        }
    }

    /// <summary>Update a row with new file details and put it back in the queue.</summary>
    public bool TryRequeue(
        long id,
        string sourcePath,
        string stagedPath,
        string fileName,
        string contentHash)
    {
        using var cmd = _connection.CreateCommand();
        // Resetting detected_at to now sends the row to the back of TakeQueued's oldest-first
        // order and to the top of the recent-activity list. last_error is cleared so no earlier
        // failure is shown for the new attempt.
        cmd.CommandText =
            """
            UPDATE upload_queue
            SET source_path = $src,
                staged_path = $staged,
                file_name = $name,
                content_hash = $hash,
                status = $status,
                last_error = NULL,
                detected_at = $at
            WHERE id = $id
            """;
        cmd.Parameters.AddWithValue("$src", sourcePath);
        cmd.Parameters.AddWithValue("$staged", stagedPath);
        cmd.Parameters.AddWithValue("$name", fileName);
        cmd.Parameters.AddWithValue("$hash", contentHash);
        cmd.Parameters.AddWithValue("$status", "queued");
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$id", id);
        // False means no row has that id.
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>Any row for this content hash under the org (any status).</summary>
    public QueueRow? FindByContentHash(string organisationId, string contentHash)
    {
        using var cmd = _connection.CreateCommand();
        // The unique index allows at most one row per organisation and non-null hash, so LIMIT 1
        // drops nothing here.
        cmd.CommandText =
            """
            SELECT id, organisation_id, file_name, status, detected_at, source_path, last_error, staged_path
            FROM upload_queue
            WHERE organisation_id = $org AND content_hash = $hash
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("$org", organisationId);
        cmd.Parameters.AddWithValue("$hash", contentHash);
        var rows = ReadQueueRows(cmd);
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>Read a batch of queued items for the org, oldest first.</summary>
    public IReadOnlyList<WorkItem> TakeQueued(string organisationId, int limit = 8)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT id, staged_path, file_name, content_hash
            FROM upload_queue
            WHERE organisation_id = $org AND status = $status
            ORDER BY detected_at
            LIMIT $limit
            """;
        cmd.Parameters.AddWithValue("$org", organisationId);
        cmd.Parameters.AddWithValue("$status", "queued");
        cmd.Parameters.AddWithValue("$limit", limit);

        using var r = cmd.ExecuteReader();
        var items = new List<WorkItem>();
        while (r.Read())
        {
            // A NULL staged_path becomes an empty string, because WorkItem.StagedPath is
            // non-nullable, and a NULL hash stays null.
            items.Add(new WorkItem(
                r.GetInt64(0),
                r.IsDBNull(1) ? "" : r.GetString(1),
                r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3)));
        }

        return items;
    }

    /// <summary>
    /// last_error is always overwritten, so passing no error clears it. remote_upload_id keeps its
    /// old value when remoteId is null because of the COALESCE.
    /// </summary>
    public void MarkStatus(long id, string status, string? error = null, string? remoteId = null)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText =
            "UPDATE upload_queue SET status = $s, last_error = $e, remote_upload_id = COALESCE($r, remote_upload_id) WHERE id = $id";
        cmd.Parameters.AddWithValue("$s", status);
        cmd.Parameters.AddWithValue("$e", (object?)error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$r", (object?)remoteId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public int CountByStatus(string status)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM upload_queue WHERE status = $s";
        cmd.Parameters.AddWithValue("$s", status);
        // COUNT(*) always returns one row, so the conversion never sees null; an unused status
        // gives 0.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Closes the shared connection, after which every method on this instance will fail.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}

/// <summary>Display row for the activity list.</summary>
public sealed record QueueRow(
    long Id,
    string OrganisationId,
    string FileName,
    string Status,
    string DetectedAt,
    string? SourcePath,
    string? LastError,
    string? StagedPath = null);

/// <summary>
/// Carries what an upload needs. StagedPath is empty rather than null when no staged copy was
/// recorded.
/// </summary>
public sealed record WorkItem(long Id, string StagedPath, string FileName, string? ContentHash);
