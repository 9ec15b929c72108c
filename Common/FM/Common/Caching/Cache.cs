using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Utilities;
using Common.ViewModels;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace FM.Common.Caching
{
    /// <summary>
    /// Data read from the server and kept as JSON in the signed-in user's data folder, so a start
    /// without a connection shows what was read last. A cache whose data depends on a parameter
    /// (a folder, an id, a filter) keeps one file per Key. Update reads the server in the
    /// background: StatusChanged when Updating changes, then Failed (LastError) when the read failed or
    /// there is no connection, and CacheChanged with what the update brought.
    /// </summary>
    public abstract class Cache<T> : ICache, ICacheStatus where T : class
    {
        /// <summary>How long read data counts as fresh for an update that need not always reach the server.</summary>
        static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(5);

        class Stored
        {
            public DateTime? LastUpdated { get; set; }
            public T Data { get; set; }
        }

        public event EventHandler CacheChanged;
        public event EventHandler StatusChanged;
        public event EventHandler Failed;

        readonly string folder;
        readonly object sync = new object();
        T data;
        DateTime? lastUpdated;
        string loadedKey;
        bool stale;
        bool again;
        Task running;
        string runningKey;

        protected Cache(string folder)
        {
            this.folder = folder;
        }

        public bool Updating { get; private set; }

        public Exception LastError { get; private set; }

        /// <summary>When the held data was read from the server; null when none is held.</summary>
        public DateTime? LastUpdated
        {
            get
            {
                lock (sync)
                    return Data == null ? null : lastUpdated;
            }
        }

        /// <summary>Whether data is held, read from the server or the data folder.</summary>
        public bool DataLoaded => Data != null;

        /// <summary>The held data of the current Key; read from the data folder the first time.</summary>
        protected T Data
        {
            get
            {
                lock (sync)
                {
                    var key = Key;
                    if (loadedKey != key)
                    {
                        var stored = Read(key);
                        data = stored?.Data;
                        lastUpdated = stored?.LastUpdated;
                        loadedKey = key;
                    }
                    return data;
                }
            }
        }

        /// <summary>Whether the listeners find what they read in the held data; a report cache tells them only when it holds the report.</summary>
        protected virtual bool Announces => true;

        /// <summary>The file name of the cache's data.</summary>
        protected abstract string Name { get; }

        /// <summary>Tells the stored data of one parameter from another's; "" for a cache with one set of data.</summary>
        protected virtual string Key => "";

        /// <summary>Reads the data of the current parameters from the server (read them before the first await).</summary>
        protected abstract Task<T> FetchAsync();

        string PathOf(string key)
        {
            var safe = string.Concat(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            return Path.Combine(folder, Name + (key == "" ? "" : "_" + safe) + ".json");
        }

        Stored Read(string key)
        {
            var path = PathOf(key);
            if (!File.Exists(path))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<Stored>(File.ReadAllText(path));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>The data stored for another key, without changing the current one.</summary>
        protected T ReadStored(string key) => key == Key ? Data : Read(key)?.Data;

        /// <summary>Stores data for a key (as read elsewhere, e.g. for offline use); the current key's data is replaced.</summary>
        protected void Store(string key, T value, DateTime? updated)
        {
            lock (sync)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(PathOf(key), JsonConvert.SerializeObject(new Stored { LastUpdated = updated, Data = value }));
                if (loadedKey == key)
                {
                    data = value;
                    lastUpdated = updated;
                }
            }
        }

        /// <summary>
        /// Reads the server in the background. loadFromCache first announces the stored data
        /// (CacheChanged); without alwaysUpdate, fresh data is kept and the server is not asked.
        /// </summary>
        public void Update(bool loadFromCache = false, bool alwaysUpdate = true)
        {
            UpdateAsync(loadFromCache, alwaysUpdate).ContinueWith(CalbedexUtil.ReportError, TaskContinuationOptions.OnlyOnFaulted);
        }

        public Task UpdateAsync(bool loadFromCache = false, bool alwaysUpdate = true)
        {
            var key = Key;
            var held = Data;
            if (loadFromCache && held != null && Announces)
                CacheChanged?.Invoke(this, EventArgs.Empty);
            TaskCompletionSource<bool> done;
            lock (sync)
            {
                if (running != null && runningKey == key)
                {
                    // The update under way may have read the server before what this caller asks to see: it reads once more.
                    again |= alwaysUpdate;
                    return running;
                }
                if (!alwaysUpdate && !stale && lastUpdated.HasValue && DateTime.Now - lastUpdated.Value < FreshFor && held != null)
                    return Task.CompletedTask;
                done = new TaskCompletionSource<bool>();
                running = done.Task;
                runningKey = key;
            }
            Run(key, done);
            return done.Task;
        }

        async void Run(string key, TaskCompletionSource<bool> done)
        {
            Exception error = null;
            try
            {
                Updating = true;
                // The listeners are told only after Update has returned, even when the update fails at once.
                await Task.Yield();
                OnMainThread(() => Reporting(() => StatusChanged?.Invoke(this, EventArgs.Empty)));
                if (!CrossConnectivity.Current.IsConnected)
                    throw new InvalidOperationException(L.T("No internet connection"));
                T value;
                do
                    value = await FetchAsync();
                while (ReadAgain());
                Store(key, value, DateTime.Now);
                stale = false;
            }
            catch (Exception e)
            {
                error = e;
            }
            LastError = error;
            lock (sync)
            {
                running = null;
                Updating = false;
            }
            OnMainThread(() =>
            {
                Reporting(() =>
                {
                    StatusChanged?.Invoke(this, EventArgs.Empty);
                    if (error != null)
                        Failed?.Invoke(this, EventArgs.Empty);
                    // A finished update is announced whatever it brought, once the listeners find what they read;
                    // a failed one always to a listener that does not hear Failed (e.g. a popup waiting for the rooms).
                    if (key == Key)
                        foreach (EventHandler listener in CacheChanged?.GetInvocationList() ?? new Delegate[0])
                            if (error == null || Announces || Failed?.GetInvocationList().Any(f => f.Target == listener.Target) != true)
                                listener(this, EventArgs.Empty);
                });
                done.SetResult(error == null);
            });
        }

        bool ReadAgain()
        {
            lock (sync)
            {
                var read = again;
                again = false;
                return read;
            }
        }

        /// <summary>Tells the listeners; a listener's fault is reported, as every background fault is, and the update goes on.</summary>
        static void Reporting(Action tell)
        {
            try
            {
                tell();
            }
            catch (Exception e)
            {
                CalbedexUtil.ReportError(e);
            }
        }

        /// <summary>
        /// Screens listen to the events, so an update started off the UI thread (at start, or after
        /// an outbox sent an action) raises them on the main thread; one started on a thread with
        /// its own context raises them there.
        /// </summary>
        static void OnMainThread(Action action)
        {
            if (SynchronizationContext.Current == null && Device.PlatformServices != null && Device.IsInvokeRequired)
                Device.BeginInvokeOnMainThread(action);
            else
                action();
        }

        /// <summary>
        /// Reads the server again when the data is stale (old, or marked by a sent action);
        /// raiseChanged announces the held data at once as well.
        /// </summary>
        public void Poke(bool raiseChanged = false)
        {
            if (raiseChanged && Data != null && Announces)
                CacheChanged?.Invoke(this, EventArgs.Empty);
            Update(false, false);
        }

        /// <summary>Marks the data as changed on the server, so the next update that need not always update still reads it.</summary>
        public void MarkStale()
        {
            stale = true;
        }

        /// <summary>Forgets the held and stored data of every key.</summary>
        public void Clear()
        {
            lock (sync)
            {
                data = null;
                loadedKey = null;
                lastUpdated = null;
                if (Directory.Exists(folder))
                    foreach (var file in Directory.GetFiles(folder, Name + "*.json").Where(f => IsOwnFile(Path.GetFileNameWithoutExtension(f))))
                        File.Delete(file);
            }
        }

        bool IsOwnFile(string fileName) => fileName == Name || fileName.StartsWith(Name + "_", StringComparison.Ordinal);
    }

    /// <summary>What the user's cache does with every cache it holds.</summary>
    internal interface ICache
    {
        void Clear();
    }
}
