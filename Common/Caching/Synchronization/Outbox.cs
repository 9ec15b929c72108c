using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common.DependencyServices;
using Common.Utilities;
using Common.ViewModels;
using Newtonsoft.Json;
using Plugin.Connectivity;

namespace Common.Caching.Synchronization
{
    /// <summary>
    /// The actions of one kind that wait to be sent, kept in Outbox.db3 in the app's data folder
    /// so they survive a restart. Fire sends them in the order they were added: a sent action
    /// leaves the outbox (Sent, Changed); a failed one stays for the next Fire (Failed, Changed)
    /// and the rest are still sent; with no connection the pass stops and NoInternet is raised.
    /// As a list's status it is Updating while a pass runs, with the last pass's error.
    /// </summary>
    public class Outbox<T> : ICacheStatus where T : OutboxAction
    {
        public const string FileName = "Outbox.db3";

        static Outbox<T> instance;
        static readonly object instanceLock = new object();

        public static Outbox<T> Instance
        {
            get
            {
                lock (instanceLock)
                    return instance ?? (instance = new Outbox<T>(Path.Combine(DependencyServiceFactory.FileSystem.RootFolderPath, FileName)));
            }
        }

        /// <summary>Raised with the action when it is added, sent or fails.</summary>
        public event EventHandler<T> Changed;
        public event EventHandler<T> Sent;
        public event EventHandler<T> Failed;
        public event EventHandler NoInternet;

        readonly OutboxStore store;
        readonly string queue = typeof(T).FullName;
        readonly List<T> actions = new List<T>();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public bool Updating => sending.CurrentCount == 0;

        /// <summary>Why the last pass left an action unsent; null when it sent them all.</summary>
        public Exception LastError { get; private set; }

        internal Outbox(string databasePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
            store = OutboxStore.Open(databasePath);
            foreach (var entry in store.Load(queue))
            {
                var type = Type.GetType(entry.ActionType);
                if (type != null && JsonConvert.DeserializeObject(entry.Json, type) is T action)
                {
                    action.OutboxID = entry.Id;
                    actions.Add(action);
                }
            }
        }

        public void AddAction(T action)
        {
            var type = action.GetType();
            action.OutboxID = store.Insert(new OutboxStore.Entry
            {
                Queue = queue,
                ActionType = type.FullName + ", " + type.Assembly.GetName().Name,
                Json = JsonConvert.SerializeObject(action)
            });
            lock (actions)
                actions.Add(action);
            Changed?.Invoke(this, action);
        }

        /// <summary>The waiting actions, oldest first.</summary>
        public List<T> GetAllActions()
        {
            lock (actions)
                return actions.ToList();
        }

        public int GetAllActionsCount()
        {
            lock (actions)
                return actions.Count;
        }

        /// <summary>The waiting actions on the object with the id.</summary>
        public List<T> GetActions(int masterID) => GetAllActions().Where(a => a.MasterID == masterID).ToList();

        public bool ContainsAction(int masterID) => GetAllActions().Any(a => a.MasterID == masterID);

        /// <summary>
        /// Sends the waiting actions. Immediate waits until the pass is done; otherwise the pass
        /// runs in the background and Fire returns at once. Passes run one at a time.
        /// </summary>
        public void Fire(bool immediate = false)
        {
            var pass = Task.Run(SendAllAsync);
            // A handler of a pass's event that fires again cannot wait: the pass waits for it.
            if (immediate && !raising)
                pass.Wait();
            else
                pass.ContinueWith(CalbedexUtil.ReportError, TaskContinuationOptions.OnlyOnFaulted);
        }

        async Task SendAllAsync()
        {
            await sending.WaitAsync().ConfigureAwait(false);
            LastError = null;
            try
            {
                foreach (var action in GetAllActions())
                {
                    if (!CrossConnectivity.Current.IsConnected)
                    {
                        LastError = new HttpRequestException(L.T("No connection"));
                        NoInternet?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    try
                    {
                        await action.SendAsync().ConfigureAwait(false);
                    }
                    catch (Exception e) when (IsConnectionFailure(e))
                    {
                        LastError = e;
                        NoInternet?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    catch (Exception e)
                    {
                        LastError = e;
                        action.LastError = e.Message;
                        store.Update(action.OutboxID, JsonConvert.SerializeObject(action));
                        Raise(Failed, action);
                        Raise(Changed, action);
                        continue;
                    }
                    store.Delete(action.OutboxID);
                    lock (actions)
                        actions.Remove(action);
                    Raise(Sent, action);
                    Raise(Changed, action);
                }
            }
            finally
            {
                sending.Release();
            }
        }

        [ThreadStatic]
        static bool raising;

        void Raise(EventHandler<T> handler, T action)
        {
            raising = true;
            try
            {
                handler?.Invoke(this, action);
            }
            finally
            {
                raising = false;
            }
        }

        static bool IsConnectionFailure(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is HttpRequestException || e is SocketException || e is TaskCanceledException)
                    return true;
            return false;
        }
    }
}
