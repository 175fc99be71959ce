// Stand-in for AutoCAD's drawing database (acdbmgd: Database, ObjectId, DBObject, transactions, symbol tables,
// dictionaries, Xrecord): not the real AutoCAD API. A Database holds its objects in memory; an ObjectId is a
// reference to the object; open modes are not enforced; a transaction disposed without Commit erases the
// objects it added.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public partial struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public partial struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject obj) { Obj = obj; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Obj == null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Handle Handle => Obj == null ? default(Handle) : Obj.Handle;
        public bool Equals(ObjectId other) => ReferenceEquals(Obj, other.Obj);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Obj);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public partial class DBObject : IDisposable
    {
        internal Database Db;
        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle { get; internal set; }
        public Database Database => Db;
        public bool IsErased { get; internal set; }
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// An empty body: AutoCAD upgrades an object opened for read so it can be written, while
        /// this stub keeps no open state to change.
        /// </summary>
        public void UpgradeOpen() { }
        public void Erase() { IsErased = true; }

        /// <summary>Extended data: groups that start with a (1001, application name) pair.</summary>
        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray());
            set
            {
                // as in AutoCAD, the groups of the applications given replace those already held
                var given = value == null ? new TypedValue[0] : value.AsArray();
                var apps = new HashSet<string>(given.Where(t => t.TypeCode == 1001).Select(t => (string)t.Value));
                var kept = new List<TypedValue>();
                string app = null;
                foreach (var t in xdata) { if (t.TypeCode == 1001) app = (string)t.Value; if (!apps.Contains(app)) kept.Add(t); }
                kept.AddRange(given);
                xdata = kept;
            }
        }
        internal List<TypedValue> xdata = new List<TypedValue>();

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var list = new List<TypedValue>();
            bool inApp = false;
            foreach (var t in xdata)
            {
                if (t.TypeCode == 1001) inApp = string.Equals((string)t.Value, applicationName, StringComparison.OrdinalIgnoreCase);
                if (inApp) list.Add(t);
            }
            return list.Count == 0 ? null : new ResultBuffer(list.ToArray());
        }

        public void Dispose() { if (Db == null) IsDisposed = true; }
    }

    public static partial class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public partial class Database : IDisposable
    {
        private long nextHandle = 0x20;
        internal readonly List<DBObject> Objects = new List<DBObject>();

        /// <summary>buildDefaultDrawing makes the block table (model and paper space), the layer table with layer "0"
        /// and the named objects dictionary.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (!buildDefaultDrawing) return;
            var bt = new BlockTable(); Add(bt); BlockTableId = bt.ObjectId;
            var lt = new LayerTable(); Add(lt); LayerTableId = lt.ObjectId;
            var nod = new DBDictionary(); Add(nod); NamedObjectsDictionaryId = nod.ObjectId;
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace, IsLayout = true };
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace, IsLayout = true };
            CurrentSpaceId = bt.Add(ms);
            bt.Add(ps);
            lt.Add(new LayerTableRecord { Name = "0" });
        }

        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId CurrentSpaceId { get; set; }
        public TransactionManager TransactionManager { get; }

        internal ObjectId Add(DBObject o)
        {
            if (o.Db != null) throw new InvalidOperationException("eAlreadyInDb");
            o.Db = this;
            o.Handle = new Handle(nextHandle++);
            Objects.Add(o);
            TransactionManager.Added(o);
            return o.ObjectId;
        }

        /// <summary>
        /// An empty body: AutoCAD releases the database here, while in this stub its objects stay
        /// reachable through their ids.
        /// </summary>
        public void Dispose() { }
    }

    public partial class TransactionManager
    {
        private readonly Database db;
        private readonly List<Transaction> open = new List<Transaction>();
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() { var t = new Transaction(this); open.Add(t); return t; }
        /// <summary>
        /// AutoCAD keeps an OpenCloseTransaction out of the transaction stack, so TopTransaction
        /// never returns it; this stub pushes it like any other transaction. It can then become
        /// TopTransaction and track the objects added while it is open.
        /// </summary>
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); open.Add(t); return t; }
        public Transaction TopTransaction => open.Count == 0 ? null : open[open.Count - 1];
        internal void Ended(Transaction t) => open.Remove(t);
        internal void Added(DBObject o) { var t = TopTransaction; if (t != null) t.Added.Add(o); }
    }

    public partial class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        internal readonly List<DBObject> Added = new List<DBObject>();
        private bool done;
        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new InvalidOperationException("eNullObjectId");
            if (id.Obj.IsErased) throw new InvalidOperationException("eWasErased");
            return id.Obj;
        }
        /// <summary>
        /// openErased is ignored here, so an erased object still throws eWasErased; AutoCAD opens
        /// it when openErased is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (!add) obj.Erase(); }
        public void Commit() { done = true; manager.Ended(this); }
        /// <summary>
        /// AutoCAD's abort rolls back every change made in the transaction. This stub only erases
        /// the objects added while the transaction was on top, so changes to objects that already
        /// existed stay.
        /// </summary>
        public void Abort() { foreach (var o in Added) o.Erase(); done = true; manager.Ended(this); }
        public void Dispose() { if (!done) Abort(); }
    }

    public partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public partial class DBObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<DBObject> items = new List<DBObject>();
        public int Count => items.Count;
        public DBObject this[int index] => items[index];
        public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Owner of named records (block table, layer table).</summary>
    public abstract partial class SymbolTable : DBObject, IEnumerable
    {
        internal readonly List<SymbolTableRecord> Records = new List<SymbolTableRecord>();
        private IEnumerable<SymbolTableRecord> Live => Records.Where(r => !r.IsErased);
        public bool Has(string key) => Live.Any(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
        public ObjectId this[string key]
        {
            get
            {
                var r = Live.FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase));
                if (r == null) throw new InvalidOperationException("eKeyNotFound: " + key);
                return r.ObjectId;
            }
        }
        protected ObjectId AddRecord(SymbolTableRecord value)
        {
            if (Db == null) throw new InvalidOperationException("eNoDatabase");
            if (string.IsNullOrEmpty(value.Name) || Has(value.Name)) throw new InvalidOperationException("eDuplicateRecordName: " + value.Name);
            Records.Add(value);
            return Db.Add(value);
        }
        public IEnumerator GetEnumerator() => Live.Select(r => r.ObjectId).ToList().GetEnumerator();
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public partial class BlockTable : SymbolTable
    {
        public ObjectId Add(BlockTableRecord value) => AddRecord(value);
    }

    public partial class LayerTable : SymbolTable
    {
        public ObjectId Add(LayerTableRecord value) => AddRecord(value);
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    /// <summary>A block definition or a layout's space: the entities it owns.</summary>
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        public bool IsLayout { get; internal set; }
        public bool IsFromExternalReference { get; set; }
        public Autodesk.AutoCAD.Geometry.Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (Db == null) throw new InvalidOperationException("eNoDatabase");
            Entities.Add(entity);
            entity.OwnerSpace = this;
            return Db.Add(entity);
        }
        public IEnumerator GetEnumerator() => Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
    }

    public partial class DBDictionary : DBObject
    {
        private readonly List<KeyValuePair<string, DBObject>> entries = new List<KeyValuePair<string, DBObject>>();
        private IEnumerable<KeyValuePair<string, DBObject>> Live => entries.Where(e => !e.Value.IsErased);
        public int Count => Live.Count();
        public bool Contains(string searchKey) => Live.Any(e => string.Equals(e.Key, searchKey, StringComparison.OrdinalIgnoreCase));
        public ObjectId GetAt(string entryName)
        {
            foreach (var e in Live) if (string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase)) return e.Value.ObjectId;
            throw new InvalidOperationException("eKeyNotFound: " + entryName);
        }
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Db == null) throw new InvalidOperationException("eNoDatabase");
            entries.RemoveAll(e => string.Equals(e.Key, searchKey, StringComparison.OrdinalIgnoreCase));
            entries.Add(new KeyValuePair<string, DBObject>(searchKey, newValue));
            return newValue.Db == null ? Db.Add(newValue) : newValue.ObjectId;
        }
        public void Remove(string key) => entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public partial class Xrecord : DBObject
    {
        private TypedValue[] data = new TypedValue[0];
        public ResultBuffer Data
        {
            get => data.Length == 0 ? null : new ResultBuffer(data);
            set => data = value == null ? new TypedValue[0] : value.AsArray();
        }
    }
}
