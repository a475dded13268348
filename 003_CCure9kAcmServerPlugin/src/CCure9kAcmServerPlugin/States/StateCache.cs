/*
 * Persists each unit's state ids in one SQLite table, one row per unit, with the ids joined by
 * newlines and the time of the last write stored as UTC ticks. InitializeAsync must run first: it
 * sets the connection string and creates the table, and until then every other method throws
 * InvalidOperationException through Open. Each of the other public methods opens its own
 * connection inside one shared lock, so reads, read-modify-write updates and deletions on this
 * instance run one at a time. DeleteOldUnits purges the rows whose last write is older than a
 * given time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.DotNet.Logging;
using Microsoft.Data.Sqlite;

namespace VideoOS.ACMServer.Plugin.States
{
    /// <summary>
    /// The last known state ids of each unit, kept in a SQLite file so that they outlive a restart.
    /// </summary>
    public class StateCache
    {
        private readonly ILog _logger;
        private readonly object _lock = new object();
        private string _connectionString;

        public StateCache(ILog logger)
        {
            _logger = logger;
        }

        public async Task InitializeAsync(string dbPath)
        {
            // GetFullPath lets a bare file name resolve against the current directory, so there is
            // still a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath)));
            _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // Making UnitId the primary key keeps one row per unit, and the ON CONFLICT upsert
                // in Write relies on that.
                command.CommandText = "CREATE TABLE IF NOT EXISTS UnitStates (UnitId TEXT PRIMARY KEY, StateIds TEXT NOT NULL, Updated INTEGER NOT NULL)";
                await command.ExecuteNonQueryAsync();
            }

            _logger?.Debug("StateCache initialized at '{0}'.", dbPath);
        }

        /// <summary>
        /// The state ids of a unit, or null when nothing is known of it.
        /// </summary>
        public Task<List<string>> GetStateIdsAsync(string unitId)
        {
            // The work runs synchronously under the lock, so the returned task is already
            // complete.
            lock (_lock)
            {
                using (var connection = Open())
                {
                    return Task.FromResult(Read(connection, unitId));
                }
            }
        }

        public void SetStateIds(string unitId, IEnumerable<string> stateIds, DateTime timestamp)
        {
            lock (_lock)
            {
                using (var connection = Open())
                {
                    Write(connection, unitId, stateIds, timestamp);
                }
            }
        }

        /// <summary>
        /// Adds and removes some of a unit's state ids; fills <paramref name="resultingStateIds"/> with the unit's state ids after
        /// the change, and tells whether they changed.
        /// </summary>
        public bool PartialUpdateStateIds(string unitId, IEnumerable<string> stateIdsToAdd, IEnumerable<string> stateIdsToRemove, DateTime timestamp, List<string> resultingStateIds)
        {
            lock (_lock)
            {
                using (var connection = Open())
                {
                    // A unit with no row yet counts as having no states.
                    var current = Read(connection, unitId) ?? new List<string>();
                    // Removal happens first, then Union adds and drops duplicates. For example,
                    // current [a,b], remove [b] and add [b,c] give [a,b,c].
                    var updated = current.Except(stateIdsToRemove ?? Enumerable.Empty<string>())
                                         .Union(stateIdsToAdd ?? Enumerable.Empty<string>())
                                         .ToList();
                    resultingStateIds?.Clear();
                    resultingStateIds?.AddRange(updated);

                    // Compares sorted copies so that a change of order alone is not a change:
                    // current [b,a] against updated [a,b] writes nothing. The row, and its Updated
                    // time used by DeleteOldUnits, is only rewritten on a real change.
                    bool changed = !current.OrderBy(s => s).SequenceEqual(updated.OrderBy(s => s));
                    if (changed)
                    {
                        Write(connection, unitId, updated, timestamp);
                    }

                    return changed;
                }
            }
        }

        /// <summary>
        /// Forgets the units whose states were last written before the given time.
        /// </summary>
        public Task DeleteOldUnits(DateTime olderThan)
        {
            lock (_lock)
            {
                using (var connection = Open())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM UnitStates WHERE Updated < $updated";
                    // Compared as UTC ticks, the same form Write stores, so a local time and a UTC
                    // time for the same instant select the same rows.
                    command.Parameters.AddWithValue("$updated", olderThan.ToUniversalTime().Ticks);
                    int deleted = command.ExecuteNonQuery();
                    _logger?.Debug("StateCache: {0} old units deleted.", deleted);
                }
            }

            return Task.CompletedTask;
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString ?? throw new InvalidOperationException("The state cache is not initialized."));
            connection.Open();
            return connection;
        }

        private static List<string> Read(SqliteConnection connection, string unitId)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT StateIds FROM UnitStates WHERE UnitId = $unitId";
                command.Parameters.AddWithValue("$unitId", unitId);
                var stateIds = command.ExecuteScalar() as string;
                // A missing row gives null, because ExecuteScalar returns null. A row written with
                // no ids reads back as an empty list, because empty entries are removed.
                return stateIds?.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        private static void Write(SqliteConnection connection, string unitId, IEnumerable<string> stateIds, DateTime timestamp)
        {
            using (var command = connection.CreateCommand())
            {
                // Upsert: inserts the unit's row or replaces both its ids and its time, so
                // SetStateIds overwrites the stored ids rather than merging with them.
                command.CommandText = "INSERT INTO UnitStates (UnitId, StateIds, Updated) VALUES ($unitId, $stateIds, $updated) "
                                      + "ON CONFLICT(UnitId) DO UPDATE SET StateIds = excluded.StateIds, Updated = excluded.Updated";
                command.Parameters.AddWithValue("$unitId", unitId);
                command.Parameters.AddWithValue("$stateIds", string.Join("\n", stateIds ?? Enumerable.Empty<string>()));
                command.Parameters.AddWithValue("$updated", timestamp.ToUniversalTime().Ticks);
                command.ExecuteNonQuery();
            }
        }
    }
}
