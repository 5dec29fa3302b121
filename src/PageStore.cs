/*
 * Keeps download history rows in one SQLite table keyed by Url, stored in a file under the user's
 * application data folder. A single lazily created instance makes the folder and table once, and
 * then every method opens its own short-lived connection. SaveEntry and SaveAll write rows with
 * INSERT OR REPLACE, so writing an existing Url overwrites the old row. GetRecent and GetAll read
 * rows back newest first by sorting the stored timestamp text. FileExists checks a stored path
 * against the disk, and DeleteEntry removes rows by path and format.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
namespace App.Stages
{
    /// <summary>
    /// Keeps the history of downloaded media in a SQLite database in the user's app data directory.
    /// </summary>
    public class PageStore
    {
        /// <summary>
        /// Built once in the constructor; each method opens a new connection from it, so no
        /// connection stays open between calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// The directory and table are created before any caller can reach a method, and Lazy's
        /// default thread-safe mode runs the constructor at most once.
        /// </summary>
        public static PageStore Instance => _instance.Value;

        private PageStore()
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "b*year");
            // Does nothing if the folder already exists, and must run before SQLite tries to
            // create the database file inside it.
            Directory.CreateDirectory(dataDir);
            var dbPath = Path.Combine(dataDir, "appdata");

            _connectionString = "Data Source=" + dbPath;
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // IF NOT EXISTS makes this harmless on every start. Url as primary key is what lets
            // INSERT OR REPLACE overwrite an earlier row for the same address.
            using var cmd = new SqliteCommand(@"
CREATE TABLE IF NOT EXISTS MediaDownloadHistory (
    Url TEXT PRIMARY KEY,
    Name TEXT NOT NULL,
    FilePath TEXT NOT NULL,
    ThumbnailPath TEXT NOT NULL,
    Format TEXT,
    DownloadedAt TEXT NOT NULL
)", connection);
            cmd.ExecuteNonQuery();
        }

        public bool FileExists(string url, string? format = null)
        {
            // Returns early without touching the database.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
                                           
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // Without a format, any row for the Url counts; with one, both values must match.
            // Because Url is the primary key, the loop reads at most one row.
            using var cmd = new SqliteCommand(
                string.IsNullOrWhiteSpace(format)
                    ? @"
SELECT FilePath FROM MediaDownloadHistory 
WHERE Url = @url"
                    : "SELECT FilePath, Format FROM MediaDownloadHistory WHERE Url = @url AND Format = @format",
                connection);
            cmd.Parameters.AddWithValue("@url", url);
            if (!string.IsNullOrWhiteSpace(format))
            {
                cmd.Parameters.AddWithValue("@format", format);
            }

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A row counts only if its stored path is non-empty and the file is still on disk,
                // so an entry whose file was deleted gives false.
                var path = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    return true;
                }
            }
            return false;
        }

        public void SaveEntry(string url, string name, string filePath, string thumbnailPath, string format)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var cmd = new SqliteCommand(@"
                    INSERT OR REPLACE INTO MediaDownloadHistory (Url, Name, FilePath, ThumbnailPath, Format, DownloadedAt)
                    VALUES (@url, @name, @filePath, @thumbnailPath, @format, @downloadedAt)
                ",
                connection);
            cmd.Parameters.AddWithValue("@url", url);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@filePath", filePath);
            cmd.Parameters.AddWithValue("@thumbnailPath", thumbnailPath);
            cmd.Parameters.AddWithValue("@format", format);
            // The round-trip "o" format writes fixed-width UTC text, which sorts in time order for
            // GetRecent's ORDER BY.
            cmd.Parameters.AddWithValue("@downloadedAt", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        public List<TrackMetadata> GetRecent(int count = 50)
        {
            var records = new List<TrackMetadata>();
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var cmd = new SqliteCommand(@"
                    SELECT Url, Name, FilePath, ThumbnailPath, Format, DownloadedAt 
                    FROM MediaDownloadHistory 
                    ORDER BY DownloadedAt DESC 
                    LIMIT @count
                ",
                connection);
            // A negative count means no upper bound in SQLite.
            cmd.Parameters.AddWithValue("@count", count);
            using var reader = cmd.ExecuteReader();
                    
            while (reader.Read())
            {
                // Columns map by position to the fields of the same name; SaveAll writes them back
                // the same way.
                records.Add(new TrackMetadata
                {
                    Url = reader.GetString(0),
                    Name = reader.GetString(1),
                    FilePath = reader.GetString(2),
                    ThumbnailPath = reader.GetString(3),
                    Format = reader.GetString(4),
                    DownloadedAt = DateTime.Parse(reader.GetString(5))
                });
            }
            return records;
        }
       

        public List<TrackMetadata> GetAll()
        {
            // Capped at 100000 rows, newest first.
            return GetRecent(100000);
        }

        public void DeleteEntry(string filePath, string format)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // Removes every row with this path and format pair; if none match, nothing changes.
            using var cmd = new SqliteCommand("DELETE FROM MediaDownloadHistory WHERE FilePath = @filePath AND Format = @format", connection);
            cmd.Parameters.AddWithValue("@filePath", filePath);
            cmd.Parameters.AddWithValue("@format", format);
            cmd.ExecuteNonQuery();
        }

        public int SaveAll(IEnumerable<TrackMetadata> records)
        {
            int migrated = 0;
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // All inserts share this transaction. If one throws before Commit, disposal rolls back
            // the whole batch.
            using var transaction = connection.BeginTransaction();
                                
            foreach (var record in records)
            {
                // Records without a file path are skipped and not counted.
                if (string.IsNullOrWhiteSpace(record.FilePath))
                {
                    continue;
                }

                // Without a Url, the key is the first 16 uppercase hex characters of the SHA-256
                // of path + "_" + format, for example of "a.mp3_mp3". It is deterministic, so
                // re-importing the same record replaces its row instead of adding a duplicate.
                var id = !string.IsNullOrWhiteSpace(record.Url)
                    ? record.Url
                    : Convert.ToHexString(
                        SHA256.HashData(
                            Encoding.UTF8.GetBytes(
                                record.FilePath + "_" + record.Format)))[..16];
                using var cmd = new SqliteCommand(@"
INSERT OR REPLACE INTO MediaDownloadHistory (Url, Name, FilePath, ThumbnailPath, Format, DownloadedAt)
VALUES (@url, @name, @filePath, @thumbnailPath, @format, @downloadedAt)
                ",
                    connection, transaction);
                cmd.Parameters.AddWithValue("@url", id);
                cmd.Parameters.AddWithValue("@name", record.Name ?? string.Empty);
                cmd.Parameters.AddWithValue("@filePath", record.FilePath);
                cmd.Parameters.AddWithValue("@thumbnailPath", record.ThumbnailPath ?? string.Empty);
                cmd.Parameters.AddWithValue("@format", record.Format ?? string.Empty);
                // An unset DateTime (default) gets the current time. Other values are converted to
                // UTC so that all stored text sorts consistently.
                cmd.Parameters.AddWithValue("@downloadedAt", record.DownloadedAt != default
                    ? record.DownloadedAt.ToUniversalTime().ToString("o")
                    : DateTime.UtcNow.ToString("o"));
                // Adds the changed-row count reported by SQLite, so the return value counts
                // written records, not input records.
                migrated += cmd.ExecuteNonQuery();
            }

            transaction.Commit();
            return migrated;
        }

        private static readonly Lazy<PageStore> _instance =
            new Lazy<PageStore>(() => new PageStore());
    }
}
