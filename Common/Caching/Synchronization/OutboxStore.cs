/*
 * Keeps a process-wide registry with one store per database path, so every outbox that shares a
 * file goes through a single SQLite connection. Each store serialises its own calls by locking on
 * itself, and the connection waits up to five seconds while the file is busy. Load returns a
 * queue's entries in insertion order, because Id autoincrements. Insert reports the new Id, and
 * Update and Delete find a row by that Id.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Common.Caching.Synchronization
{
    /// <summary>
    /// The rows of every outbox, in one SQLite file; a queue's actions are its rows in id order.
    /// </summary>
    internal class OutboxStore
    {
        [Table("OutboxEntry")]
        public class Entry
        {
            /// <summary>
            /// SQLite assigns the id on insert.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int Id { get; set; }
            /// <summary>
            /// Indexed because every Load filters by queue.
            /// </summary>
            [Indexed]
            public string Queue { get; set; }
            /// <summary>"Namespace.Type, Assembly" of the action.</summary>
            public string ActionType { get; set; }
            public string Json { get; set; }
        }

        /// <summary>
        /// Guarded by locking the dictionary itself in Open.
        /// </summary>
        static readonly Dictionary<string, OutboxStore> stores = new Dictionary<string, OutboxStore>();

        readonly SQLiteConnection db;

        OutboxStore(string path)
        {
            db = new SQLiteConnection(path);
            db.BusyTimeout = TimeSpan.FromSeconds(5);
            // Creates the table when the file does not have it yet.
            db.CreateTable<Entry>();
        }

        /// <summary>One store (and connection) per file.</summary>
        public static OutboxStore Open(string path)
        {
            lock (stores)
            {
                if (!stores.TryGetValue(path, out var store))
                    stores[path] = store = new OutboxStore(path);
                return store;
            }
        }

        public List<Entry> Load(string queue)
        {
            lock (this)
                return db.Query<Entry>("SELECT * FROM OutboxEntry WHERE Queue = ? ORDER BY Id", queue);
        }

        public int Insert(Entry entry)
        {
            lock (this)
            {
                db.Insert(entry);
                // The SQLite library writes the autoincrement key back into the object on insert,
                // so the new Id can be returned.
                return entry.Id;
            }
        }

        public void Update(int id, string json)
        {
            lock (this)
                db.Execute("UPDATE OutboxEntry SET Json = ? WHERE Id = ?", json, id);
        }

        public void Delete(int id)
        {
            lock (this)
                db.Execute("DELETE FROM OutboxEntry WHERE Id = ?", id);
        }
    }
}
