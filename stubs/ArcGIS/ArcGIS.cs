// A stand-in for ArcGIS Pro, the host program that loads the add-in; it is not ArcGIS Pro and does
// not copy it. It holds only the members the add-in calls, in the form it calls them, and the few a
// test needs to play the host: an in-memory project, geodatabase, tables and rows, a map with
// layers and a selection, geoprocessing tools acting on those tables, dialogs that write to the
// console. Config.daml, copied beside the running program, decides which module and wizard pages
// are created, as it does in Pro.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ArcGIS.Core.Data
{
    /// <summary>Dispose leaves the data in place: it lives as long as the program.</summary>
    public abstract class Datastore : IDisposable
    {
        public void Dispose() { }
    }

    public class UnknownDatastore : Datastore { }

    public class Geodatabase : Datastore
    {
        private readonly Dictionary<string, Table> tables = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes a plain path and starts empty in memory, unlike Pro, whose Geodatabase opens an
        /// existing geodatabase from a connection path object.
        /// </summary>
        public Geodatabase(string path) { Path = path; }

        public string Path { get; }

        /// <summary>Host side: the CreateTable tool and a test's own set-up add tables here.</summary>
        public Table CreateTable(string name)
        {
            if (tables.ContainsKey(name))
                throw new InvalidOperationException("Table " + name + " already exists.");
            return tables[name] = new Table(name);
        }

        public bool HasTable(string name) => tables.ContainsKey(name);

        /// <summary>
        /// The returned definition holds no fields or other schema, unlike Pro, whose table
        /// definitions describe the table.
        /// </summary>
        public T GetDefinition<T>(string name) where T : TableDefinition =>
            HasTable(name) ? (T)new TableDefinition() : throw new InvalidOperationException("Table " + name + " does not exist.");

        public T OpenDataset<T>(string name) where T : Table =>
            tables.TryGetValue(name, out Table table) ? (T)table : throw new InvalidOperationException("Table " + name + " does not exist.");

        internal void Delete(string name) => tables.Remove(name);
    }

    public class Field
    {
        public Field(string name, string fieldType) { Name = name; FieldType = fieldType; }
        public string Name { get; }
        public string FieldType { get; }
    }

    public class Table : IDisposable
    {
        public const string ObjectIdFieldName = "OBJECTID";
        private long nextObjectId = 1;

        internal Table(string name)
        {
            Name = name;
            AddField(ObjectIdFieldName, "OID");
        }

        public string Name { get; }
        public List<Field> Fields { get; } = new();
        public List<Row> Rows { get; } = new();

        public bool HasField(string name) => Fields.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public void AddField(string name, string fieldType)
        {
            if (HasField(name))
                throw new InvalidOperationException("Field " + name + " already exists in " + Name + ".");
            Fields.Add(new Field(name, fieldType));
        }

        public InsertCursor CreateInsertCursor() => new InsertCursor(this);
        public RowBuffer CreateRowBuffer() => new RowBuffer(this);
        public void Dispose() { }

        internal long Insert(RowBuffer buffer)
        {
            Row row = new Row(this);
            foreach (var value in buffer.Values)
                row.Values[value.Key] = value.Value;
            long objectId = nextObjectId++;
            row.Values[ObjectIdFieldName] = objectId;
            Rows.Add(row);
            return objectId;
        }
    }

    public class TableDefinition : IDisposable
    {
        internal TableDefinition() { }
        public void Dispose() { }
    }

    /// <summary>Values by field name; a name the table lacks throws, as in Pro.</summary>
    public class RowBuffer : IDisposable
    {
        private readonly Table table;
        internal readonly Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);

        internal RowBuffer(Table table) { this.table = table; }

        public object this[string fieldName]
        {
            get { Check(fieldName); return Values.TryGetValue(fieldName, out object value) ? value : null; }
            set { Check(fieldName); Values[fieldName] = value; }
        }

        private void Check(string fieldName)
        {
            if (!table.HasField(fieldName))
                throw new ArgumentException("Field " + fieldName + " does not exist in " + table.Name + ".");
        }

        public void Dispose() { }
    }

    public class Row : RowBuffer
    {
        internal Row(Table table) : base(table) { }
        public long GetObjectID() => (long)Values[Table.ObjectIdFieldName];
    }

    public class InsertCursor : IDisposable
    {
        private readonly Table table;
        internal InsertCursor(Table table) { this.table = table; }
        public long Insert(RowBuffer buffer) => table.Insert(buffer);
        /// <summary>
        /// Does nothing, since Insert has already stored the row; Pro's insert cursor may hold rows
        /// until Flush or Dispose.
        /// </summary>
        public void Flush() { }
        public void Dispose() { }
    }

    public class QueryFilter { }

    public class Selection : IDisposable
    {
        private readonly Table table;
        private readonly List<long> objectIds;

        internal Selection(Table table, List<long> objectIds) { this.table = table; this.objectIds = objectIds; }

        public IReadOnlyList<long> GetObjectIDs() => objectIds;

        /// <summary>
        /// Both arguments are ignored: every selected row comes back, in table order, unlike Pro,
        /// which applies the filter and can recycle one row object.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor) =>
            new RowCursor(table.Rows.Where(r => objectIds.Contains(r.GetObjectID())).ToList());

        public void Dispose() { }
    }

    public class RowCursor : IDisposable
    {
        private readonly IEnumerator<Row> rows;
        internal RowCursor(List<Row> rows) { this.rows = rows.GetEnumerator(); }
        public bool MoveNext() => rows.MoveNext();
        public Row Current => rows.Current;
        public void Dispose() { }
    }
}

namespace ArcGIS.Core.Data.DDL
{
    using ArcGIS.Core.Data;

    public class TableDescription
    {
        /// <summary>
        /// The definition is ignored and only the name is kept.
        /// </summary>
        public TableDescription(string name, TableDefinition definition) { Name = name; }
        public string Name { get; }
    }

    public class SchemaBuilder
    {
        private readonly Geodatabase geodatabase;
        private readonly List<string> deletions = new();

        public SchemaBuilder(Geodatabase geodatabase) { this.geodatabase = geodatabase; }

        public void Delete(TableDescription description) => deletions.Add(description.Name);

        /// <summary>
        /// Always returns true and deletes only; a name with no table is dropped silently, whereas
        /// Pro's Build can return false and report error messages.
        /// </summary>
        public bool Build()
        {
            deletions.ForEach(geodatabase.Delete);
            deletions.Clear();
            return true;
        }
    }
}

namespace ArcGIS.Desktop.Core
{
    using ArcGIS.Core.Data;
    using ArcGIS.Desktop.Catalog;

    public abstract class Item
    {
        protected Item(string path) { Path = path; }
        public string Path { get; }
    }

    public class Project
    {
        private readonly List<Geodatabase> geodatabases;
        private readonly List<Item> items;

        /// <summary>Host side: the first geodatabase is the project's default one.</summary>
        public Project(params Geodatabase[] geodatabases)
        {
            this.geodatabases = geodatabases.ToList();
            items = geodatabases.Select(g => (Item)new GDBProjectItem(g.Path)).ToList();
        }

        /// <summary>
        /// Settable so a test can install a project; in Pro the current project is read-only.
        /// </summary>
        public static Project Current { get; set; }

        public string DefaultGeodatabasePath => geodatabases[0].Path;

        public IEnumerable<T> GetItems<T>() where T : Item => items.OfType<T>();

        internal Geodatabase FindGeodatabase(string path) => geodatabases.FirstOrDefault(g => g.Path == path);

        internal Table FindTable(string name) =>
            geodatabases.FirstOrDefault(g => g.HasTable(name))?.OpenDataset<Table>(name)
            ?? throw new InvalidOperationException("Table " + name + " does not exist.");
    }
}

namespace ArcGIS.Desktop.Catalog
{
    using ArcGIS.Core.Data;
    using ArcGIS.Desktop.Core;

    public class GDBProjectItem : Item
    {
        public GDBProjectItem(string path) : base(path) { }

        public Datastore GetDatastore() => (Datastore)Project.Current.FindGeodatabase(Path) ?? new UnknownDatastore();
    }
}

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    using ArcGIS.Core.Data;
    using ArcGIS.Desktop.Mapping;

    [Flags]
    public enum GPExecuteToolFlags { None = 0, AddOutputsToMap = 1, RefreshProjectItems = 2 }

    public interface IGPMessage
    {
        string Text { get; }
    }

    public interface IGPResult
    {
        bool IsFailed { get; }
        IEnumerable<IGPMessage> ErrorMessages { get; }
    }

    public static class Geoprocessing
    {
        private class Message : IGPMessage
        {
            public string Text { get; init; }
        }

        private class Result : IGPResult
        {
            public bool IsFailed => ErrorMessages.Any();
            public IEnumerable<IGPMessage> ErrorMessages { get; init; }
        }

        /// <summary>
        /// Each value becomes its ToString text, and null becomes an empty string.
        /// </summary>
        public static IReadOnlyList<string> MakeValueArray(params object[] values) =>
            values.Select(v => v?.ToString() ?? "").ToList();

        /// <summary>
        /// Runs the management tools the add-in uses on the in-memory project and active map; a
        /// missing or existing table, layer or field, or an unknown tool, fails with its message.
        /// </summary>
        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values,
            IEnumerable<KeyValuePair<string, string>> environments = null, CancellationToken? cancellationToken = null,
            Delegate callback = null, GPExecuteToolFlags flags = GPExecuteToolFlags.None)
        {
            // Runs synchronously and returns a finished task; the environments, cancellation token
            // and callback are ignored, and RefreshProjectItems has no effect.
            List<string> v = values.ToList();
            var errors = new List<IGPMessage>();
            try
            {
                switch (toolPath)
                {
                    case "management.CreateTable":
                        Table table = (Project.Current.FindGeodatabase(v[0])
                            ?? throw new InvalidOperationException("Workspace " + v[0] + " does not exist.")).CreateTable(v[1]);
                        if (flags.HasFlag(GPExecuteToolFlags.AddOutputsToMap) && MapView.Active != null)
                            MapView.Active.Map.StandaloneTables.Add(new StandaloneTable(table));
                        break;
                    case "management.AddField":
                        Project.Current.FindTable(v[0]).AddField(v[1], v[2]);
                        break;
                    case "management.AddFields":
                        Table target = Project.Current.FindTable(v[0]);
                        // Only the first two space-separated parts of each definition are used,
                        // e.g. "Suite TEXT;MAK TEXT" adds the fields Suite and MAK, both of type
                        // TEXT.
                        foreach (string[] definition in v[1].Split(';').Select(d => d.Split(' ')))
                            target.AddField(definition[0], definition[1]);
                        break;
                    case "management.AddJoin":
                        FeatureLayer layer = FindLayer(v[0]);
                        Table joinTable = Project.Current.FindTable(v[2]);
                        if (!layer.GetTable().HasField(v[1]) || !joinTable.HasField(v[3]))
                            throw new InvalidOperationException("Join field " + v[1] + " or " + v[3] + " does not exist.");
                        // Only the join table's name is recorded; its fields are not added to the
                        // layer, as Pro's join would add them.
                        layer.Joins.Add(joinTable.Name);
                        break;
                    case "management.RemoveJoin":
                        if (!FindLayer(v[0]).Joins.Remove(v[1]))
                            throw new InvalidOperationException("Layer " + v[0] + " has no join to " + v[1] + ".");
                        break;
                    default:
                        throw new InvalidOperationException("Tool " + toolPath + " is not available.");
                }
            }
            catch (Exception ex)
            {
                errors.Add(new Message { Text = ex.Message });
            }
            return Task.FromResult<IGPResult>(new Result { ErrorMessages = errors });
        }

        private static FeatureLayer FindLayer(string name) =>
            MapView.Active?.Map.Layers.OfType<FeatureLayer>().FirstOrDefault(l => l.Name == name)
            ?? throw new InvalidOperationException("Layer " + name + " does not exist.");
    }
}

namespace ArcGIS.Desktop.Mapping
{
    using ArcGIS.Core.Data;

    public enum TableViewMode { eAllRecords, eSelectedRecords }

    public abstract class MapMember
    {
        public string Name { get; protected set; }
    }

    public abstract class Layer : MapMember { }

    public class FeatureLayer : Layer
    {
        private readonly Table table;
        private List<long> selection = new();

        public FeatureLayer(string name, Table table) { Name = name; this.table = table; }

        /// <summary>Names of the tables joined to the layer.</summary>
        public List<string> Joins { get; } = new();

        /// <summary>Host side: what the user selected on the map.</summary>
        public void Select(IEnumerable<long> objectIds) => selection = objectIds.ToList();

        public Table GetTable() => table;
        public Selection GetSelection() => new Selection(table, selection);
    }

    public class StandaloneTable : MapMember
    {
        public StandaloneTable(Table table) { Name = table.Name; }
    }

    public class Map
    {
        public List<Layer> Layers { get; } = new();
        public List<StandaloneTable> StandaloneTables { get; } = new();
    }

    public class MapView
    {
        public MapView(Map map) { Map = map; }

        public static MapView Active { get; set; }
        public Map Map { get; }

        /// <summary>Host side: the layers selected in the Contents pane.</summary>
        public List<Layer> SelectedLayers { get; } = new();

        public IReadOnlyList<Layer> GetSelectedLayers() => SelectedLayers;
    }
}

namespace ArcGIS.Desktop.Editing.Attributes
{
    using ArcGIS.Core.Data;
    using ArcGIS.Desktop.Mapping;

    public class Attribute
    {
        internal Attribute(string fieldName) { FieldName = fieldName; }
        public string FieldName { get; }
    }

    public class Inspector : IEnumerable<Attribute>
    {
        private List<Attribute> attributes = new();

        public Attribute ObjectIDAttribute { get; private set; }

        public void LoadSchema(MapMember member)
        {
            // Casts to FeatureLayer, so a StandaloneTable, which Pro's Inspector accepts, throws
            // InvalidCastException here.
            attributes = ((FeatureLayer)member).GetTable().Fields.Select(f => new Attribute(f.Name)).ToList();
            ObjectIDAttribute = attributes.First(a => a.FieldName == Table.ObjectIdFieldName);
        }

        public IEnumerator<Attribute> GetEnumerator() => attributes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ArcGIS.Desktop.Framework
{
    using ArcGIS.Desktop.Framework.Contracts;
    using ArcGIS.Desktop.Mapping;

    public class PaneCollection
    {
        /// <summary>Host side: the table whose pane was opened last.</summary>
        public MapMember OpenedTable { get; private set; }

        /// <summary>
        /// Opens nothing and ignores the mode; it only records the member.
        /// </summary>
        public void OpenTablePane(MapMember member, TableViewMode mode) => OpenedTable = member;
    }

    /// <summary>Reads the add-in's registration from Config.daml beside the running program.</summary>
    public static class FrameworkApplication
    {
        private static readonly Dictionary<string, Module> modules = new();

        public static PaneCollection Panes { get; } = new();

        public static Module FindModule(string id)
        {
            if (!modules.TryGetValue(id, out Module module))
                modules[id] = module = (Module)Create(Registered("insertModule", id));
            return module;
        }

        /// <summary>
        /// Creates the wizard's pages in order, hands each the data, then makes each current in
        /// turn: a page that is not valid stops the wizard (the user cancels), true when all are.
        /// </summary>
        public static bool? ShowWizard(string id, object data)
        {
            var pages = Registered("insertWizard", id).Elements().Where(e => e.Name.LocalName == "page")
                .Select(p => (WizardPage)Create(p)).ToList();
            foreach (WizardPage page in pages)
            {
                page.Data = data;
                page.OnInitialize();
            }
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0)
                    pages[i - 1].IsCurrentPage = false;
                pages[i].IsCurrentPage = true;
                if (!pages[i].IsValid)
                    return false;
            }
            return true;
        }

        private static XElement Registered(string element, string id) =>
            XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml")).Root.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == element && (string)e.Attribute("id") == id)
            ?? throw new ArgumentException(id + " is not registered in Config.daml.");

        private static object Create(XElement registration)
        {
            XElement root = registration.Document.Root;
            Assembly assembly = Assembly.Load(Path.GetFileNameWithoutExtension((string)root.Attribute("defaultAssembly")));
            string className = (string)registration.Attribute("className");
            Type type = assembly.GetType((string)root.Attribute("defaultNamespace") + "." + className) ?? assembly.GetType(className, true);
            return Activator.CreateInstance(type);
        }
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class Module
    {
        protected virtual bool CanUnload() => true;
    }

    public abstract class Button
    {
        protected virtual void OnClick() { }
    }

    public abstract class WizardPage : INotifyPropertyChanged
    {
        private bool isValid;
        private bool isCurrentPage;

        public event PropertyChangedEventHandler PropertyChanged;

        protected internal object Data { get; set; }

        public virtual bool IsValid
        {
            get => isValid;
            set { isValid = value; NotifyPropertyChanged(); }
        }

        /// <summary>Set by the host: the wizard, or a test playing it.</summary>
        public bool IsCurrentPage
        {
            get => isCurrentPage;
            set { isCurrentPage = value; NotifyPropertyChanged(nameof(IsCurrentPage)); }
        }

        protected internal virtual void OnInitialize() { }

        protected virtual void NotifyPropertyChanged([CallerMemberName] string name = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    public static class MessageBox
    {
        /// <summary>Host side: every text shown, for a test to read.</summary>
        public static List<string> Shown { get; } = new();

        /// <summary>
        /// Writes to the console and returns nothing, unlike Pro, which shows a modal dialog and
        /// returns the user's choice.
        /// </summary>
        public static void Show(string messageText, string caption = "")
        {
            Console.WriteLine(caption + ": " + messageText);
            Shown.Add(messageText);
        }
    }

    public class ProgressDialog
    {
        /// <summary>
        /// Both constructors ignore their arguments, and no dialog is ever shown.
        /// </summary>
        public ProgressDialog(string message, bool canCancel = false) { }
        public ProgressDialog(string message, string cancelMessage, uint max, bool delayedShow) { }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    using ArcGIS.Desktop.Framework.Dialogs;

    /// <summary>Runs the work inline, on the caller's thread.</summary>
    public static class QueuedTask
    {
        /// <summary>
        /// The progressor is ignored, and a delegate that throws before returning its task throws
        /// out of Run itself rather than giving a faulted task.
        /// </summary>
        public static Task Run(Func<Task> work, Progressor progressor = null) => work();
    }

    public class Progressor
    {
        public uint Value { get; set; }
        public uint Max { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

    public class CancelableProgressor : Progressor { }

    public class ProgressorSource
    {
        public ProgressorSource(ProgressDialog dialog) { }
        public Progressor Progressor { get; } = new();
    }

    public class CancelableProgressorSource
    {
        public CancelableProgressorSource(ProgressDialog dialog) { }
        public CancelableProgressor Progressor { get; } = new();
        /// <summary>
        /// Nothing here ever cancels this source, since there is no dialog whose cancel button
        /// could cancel it.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; } = new();
    }
}
