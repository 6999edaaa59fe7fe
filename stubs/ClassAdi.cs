// Stand-in for Quabetro.INSITE.ClassAdi, the client of the ADI real-time database, which cannot be
// had here. The database lives in this process: every AdiDB initialised on the same server name
// shares its data sets (keyed by well, run, record name and description), their private data, the
// rows written to each record and the description-change notifications. Rows and notifications
// reach their receivers on other threads than the writer's, as a server's callbacks would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Quabetro.INSITE.ClassAdi
{
    /// <summary>
    /// The in-process database of one server name.
    /// </summary>
    internal class AdiServer
    {
        private static readonly Dictionary<string, AdiServer> Servers = new Dictionary<string, AdiServer>();

        /// <summary>Private data by data set key, then by label.</summary>
        internal readonly Dictionary<string, Dictionary<string, (byte[] Data, uint Time)>> DataSets = new Dictionary<string, Dictionary<string, (byte[] Data, uint Time)>>();
        private readonly Dictionary<string, List<string>> _recordVariables = new Dictionary<string, List<string>>();
        internal readonly List<AdiRtRecord> Listeners = new List<AdiRtRecord>();
        internal readonly List<AdiDB> Connections = new List<AdiDB>();

        internal static AdiServer Get(string name)
        {
            lock (Servers)
            {
                if (!Servers.TryGetValue(name, out var server))
                    Servers[name] = server = new AdiServer();
                return server;
            }
        }

        internal static string Key(string well, string run, string recordName, string description)
        {
            return string.Join("\u001f", well, run, recordName, description);
        }

        /// <summary>The variables of a record, in the order they were first declared.</summary>
        internal List<string> Variables(string recordName)
        {
            lock (this)
                return _recordVariables.TryGetValue(recordName, out var names) ? names.ToList() : new List<string>();
        }

        internal void Declare(string recordName, IEnumerable<string> names)
        {
            lock (this)
            {
                if (!_recordVariables.TryGetValue(recordName, out var known))
                    _recordVariables[recordName] = known = new List<string>();
                known.AddRange(names.Where(n => !known.Contains(n)));
            }
        }

        /// <summary>
        /// Called after every write to a data set: a row goes to each open listener of its record,
        /// and the change to each connection that asked to hear of that data set.
        /// </summary>
        internal void Changed(string key, string recordName, Dictionary<string, object> row)
        {
            AdiRtRecord[] listeners;
            AdiDB[] connections;
            lock (this)
            {
                listeners = Listeners.Where(l => l.Name == recordName).ToArray();
                connections = Connections.ToArray();
            }
            if (row != null)
                foreach (var listener in listeners)
                    listener.Deliver(row);
            foreach (var connection in connections)
                connection.NotifyChange(key);
        }
    }

    public class AdiBasePrimaryKey
    {
        public string Well { get; set; }
        public string Run { get; set; }
        public string RecordName { get; set; }
        public string Description { get; set; }
    }

    public static class AdiDataSetNotification
    {
        public enum NotifyType { DESCRIPTION_CHANGE }

        public delegate void NotificationDelegate(NotifyType notificationType, int id, object obj);
    }

    public class AdiDB : IDisposable
    {
        private readonly List<(AdiDataSetNotification.NotificationDelegate Function, object State)> _delegates = new List<(AdiDataSetNotification.NotificationDelegate, object)>();
        private readonly List<(string Key, AdiDataSetNotification.NotifyType Type, int Id)> _requests = new List<(string, AdiDataSetNotification.NotifyType, int)>();

        /// <summary>The connection's flag is not modelled.</summary>
        public AdiDB(bool threaded)
        {
        }

        public bool SilentMode { get; set; }

        /// <summary>Null until Initialize connects, and again after Dispose.</summary>
        internal AdiServer Server { get; private set; }

        public bool Initialize(string server)
        {
            if (string.IsNullOrEmpty(server))
                return false;
            Server = AdiServer.Get(server);
            lock (Server)
                Server.Connections.Add(this);
            return true;
        }

        /// <summary>Null when not connected; an empty list for a record nothing has declared yet.</summary>
        public List<string> QueryRecordVariableNames(string recordName)
        {
            return Server?.Variables(recordName);
        }

        public void RegisterDataSetNotificationDelegate(AdiDataSetNotification.NotificationDelegate function, object state)
        {
            lock (_delegates)
                _delegates.Add((function, state));
        }

        public void RequestDataSetNotification(AdiBasePrimaryKey key, AdiDataSetNotification.NotifyType notifyType, int id)
        {
            lock (_delegates)
                _requests.Add((AdiServer.Key(key.Well, key.Run, key.RecordName, key.Description), notifyType, id));
        }

        internal void NotifyChange(string key)
        {
            lock (_delegates)
                foreach (var request in _requests.Where(r => r.Key == key))
                    foreach (var d in _delegates)
                        Task.Run(() => d.Function(request.Type, request.Id, d.State));
        }

        public void Dispose()
        {
            if (Server != null)
                lock (Server)
                    Server.Connections.Remove(this);
            Server = null;
        }
    }

    public class AdiDataSet : IDisposable
    {
        [Flags]
        public enum OpenMode { READ_ONLY = 1, READ_ONLY_EXISTING = 2, READ_WRITE_EXISTING_OR_NEW = 4, REALTIME_ONLY = 8 }

        [Flags]
        public enum DataSetWriteMode { BAG = 1, SPLIT = 2, RT = 4 }

        private readonly AdiDB _db;
        private readonly string _recordName;
        private readonly string _description;
        private readonly OpenMode _mode;
        private readonly List<string> _variables = new List<string>();
        private readonly Dictionary<string, object> _row = new Dictionary<string, object>();
        private AdiServer _server;
        private string _key;

        public AdiDataSet(AdiDB db, string recordName, string description, OpenMode mode)
        {
            _db = db;
            _recordName = recordName;
            _description = description;
            _mode = mode;
        }

        /// <summary>The three storage flags are not modelled.</summary>
        public AdiDataSet(AdiDB db, string recordName, string description, OpenMode mode, bool splitData, bool bagData, bool realTimeOnly)
            : this(db, recordName, description, mode)
        {
        }

        public string Well { get; set; }
        public string Run { get; set; }
        public bool BagDataMode { get; set; }
        public bool RealTimeMode { get; set; }
        public DataSetWriteMode WriteMode { get; set; }

        /// <summary>The private data of the open data set; null while it is not open.</summary>
        internal Dictionary<string, (byte[] Data, uint Time)> Store { get; private set; }

        public void AddVariables(List<string> names)
        {
            _variables.AddRange(names);
        }

        /// <summary>READ_WRITE_EXISTING_OR_NEW makes a data set that does not exist; the other modes open only one that does.</summary>
        public bool Open()
        {
            _server = _db.Server;
            if (_server == null)
                return false;
            _key = AdiServer.Key(Well, Run, _recordName, _description);
            _server.Declare(_recordName, _variables);
            lock (_server)
            {
                if (!_server.DataSets.ContainsKey(_key) && (_mode & OpenMode.READ_WRITE_EXISTING_OR_NEW) != 0)
                    _server.DataSets[_key] = new Dictionary<string, (byte[] Data, uint Time)>();
                _server.DataSets.TryGetValue(_key, out var store);
                Store = store;
            }
            return Store != null;
        }

        public void SetValue(int index, int sample, object value)
        {
            _row[_variables[index]] = value;
        }

        /// <summary>Sends the values set since the last write as one row of the record.</summary>
        public bool Write()
        {
            if (Store == null)
                return false;
            var row = new Dictionary<string, object>(_row);
            _row.Clear();
            Changed(row);
            return true;
        }

        internal void Changed(Dictionary<string, object> row)
        {
            _server.Changed(_key, _recordName, row);
        }

        public void Close()
        {
            Store = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class AdiPrivateData : IDisposable
    {
        private readonly AdiDataSet _dataSet;

        public AdiPrivateData(AdiDataSet dataSet)
        {
            _dataSet = dataSet;
        }

        public bool Write(string label, byte[] data, uint size, uint time, bool overwrite)
        {
            var store = _dataSet.Store;
            if (store == null)
                return false;
            lock (store)
            {
                if (!overwrite && store.ContainsKey(label))
                    return false;
                store[label] = (data.Take((int)size).ToArray(), time);
            }
            _dataSet.Changed(null);
            return true;
        }

        /// <summary>
        /// Copies as much of the data under the label, from offset on, as the buffer's size allows,
        /// and gives the whole stored size, so a first read with a small buffer learns the size.
        /// </summary>
        public bool Read(string label, ref byte[] buffer, uint bufferSize, uint offset, ref uint size, ref uint time)
        {
            var store = _dataSet.Store;
            if (store == null)
                return false;
            lock (store)
            {
                if (!store.TryGetValue(label, out var entry))
                    return false;
                Array.Copy(entry.Data, offset, buffer, 0, Math.Min(bufferSize, entry.Data.Length - offset));
                size = (uint)entry.Data.Length;
                time = entry.Time;
            }
            return true;
        }

        public void Dispose()
        {
        }
    }

    public class AdiRtRecord : IDisposable
    {
        public delegate void OnRecordFunction(object state);

        private readonly AdiDB _db;
        private readonly object _deliveryLock = new object();
        private Task _delivery = Task.CompletedTask;
        private AdiServer _server;
        private OnRecordFunction _function;
        private object _state;
        private Dictionary<string, object> _row;

        /// <summary>The open mode and the three flags are not modelled.</summary>
        public AdiRtRecord(AdiDB db, string name, AdiDataSet.OpenMode mode, bool splitData, bool bagData, bool realTimeOnly)
        {
            _db = db;
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsOpen { get; private set; }

        public void AddVariables(List<string> names)
        {
            _db.Server?.Declare(Name, names);
        }

        public void RegisterOnRecordFunction(OnRecordFunction function, object state)
        {
            _function = function;
            _state = state;
        }

        public void UnregisterOnRecordFunction()
        {
            _function = null;
        }

        public bool Open()
        {
            _server = _db.Server;
            if (_server == null)
                return false;
            lock (_server)
                _server.Listeners.Add(this);
            return IsOpen = true;
        }

        public void Close()
        {
            if (_server != null)
                lock (_server)
                    _server.Listeners.Remove(this);
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Rows reach the registered function one at a time, in the order written.</summary>
        internal void Deliver(Dictionary<string, object> row)
        {
            lock (_deliveryLock)
                _delivery = _delivery.ContinueWith(_ =>
                {
                    var function = _function;
                    if (!IsOpen || _db.Server == null || function == null)
                        return;
                    _row = row;
                    function(_state);
                });
        }

        public int GetVariableIndex(string name)
        {
            return _server.Variables(Name).IndexOf(name);
        }

        public bool GetValue(int index, int sample, ref string value) { return Read(index, ref value); }
        public bool GetValue(int index, int sample, ref DateTime value) { return Read(index, ref value); }
        public bool GetValue(int index, int sample, ref double value) { return Read(index, ref value); }
        public bool GetValue(int index, int sample, ref ushort value) { return Read(index, ref value); }
        public bool GetValue(int index, int sample, ref int value) { return Read(index, ref value); }

        /// <summary>False for a variable that the current row did not set.</summary>
        private bool Read<T>(int index, ref T value)
        {
            var names = _server.Variables(Name);
            if (_row == null || index < 0 || index >= names.Count || !_row.TryGetValue(names[index], out var v) || v == null)
                return false;
            value = (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }
    }
}
