// Stand-in for the VistaDB engine, which no package registry serves: only the members that
// src/Program.cs calls. The database is a text file of name=value lines, one per object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace VistaDB
{
    public enum VistaDBType { VarChar = 3, BigInt = 11 }

    static class Store
    {
        public static Dictionary<string, string> Read(string file) =>
            File.ReadAllLines(file).Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);

        // Adds the object, or removes it when value is null.
        public static void Change(string file, string name, string value)
        {
            Dictionary<string, string> objects = Read(file);
            if (value == null ? !objects.Remove(name) : !objects.TryAdd(name, value))
                throw new InvalidOperationException(name + (value == null ? " does not exist" : " already exists"));
            File.WriteAllLines(file, objects.Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}

namespace VistaDB.DDA
{
    public interface IVistaDBDDA
    {
        IVistaDBDatabase CreateDatabase(string fileName, bool exclusive, string password, int pageSize, int locale, bool caseSensitive);
        void Dispose() { }
    }

    public interface IVistaDBDatabase
    {
        IVistaDBTableSchema NewTable(string name);
        IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly);
        void Close() { }
        void Dispose() { }
    }

    public interface IVistaDBTableSchema
    {
        void AddColumn(string name, VistaDBType type);
        void AddColumn(string name, VistaDBType type, int maxLength);
    }

    public interface IVistaDBTable
    {
        void CreateIdentity(string column, string seed, string step);
        void CreateIndex(string name, string columns, bool primary, bool unique);
        void Close() { }
        void Dispose() { }
    }

    public static class VistaDBEngine
    {
        public static class Connections
        {
            public static IVistaDBDDA OpenDDA() => new Database(null);
        }
    }

    class Database(string file) : IVistaDBDDA, IVistaDBDatabase
    {
        public IVistaDBDatabase CreateDatabase(string fileName, bool exclusive, string password, int pageSize, int locale, bool caseSensitive)
        {
            // Only an empty file is created here, and the password, page size, locale and
            // case-sensitivity arguments are ignored, unlike the VistaDB engine, which builds a
            // database with them.
            File.Open(fileName, FileMode.CreateNew).Dispose();
            return new Database(fileName);
        }

        public IVistaDBTableSchema NewTable(string name) => new Table(file, name);
        public IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly) => ((Table)schema).Create();
    }

    // The schema of a new table until CreateTable writes it to the database, then the table.
    class Table(string file, string name) : IVistaDBTableSchema, IVistaDBTable
    {
        readonly List<string> columns = new();

        public void AddColumn(string column, VistaDBType type) => columns.Add($"{column} {type}");
        public void AddColumn(string column, VistaDBType type, int maxLength) => columns.Add($"{column} {type}({maxLength})");

        public Table Create()
        {
            Store.Change(file, "table." + name, string.Join(",", columns));
            return this;
        }

        public void CreateIdentity(string column, string seed, string step) =>
            Store.Change(file, $"identity.{name}.{column}", seed + "," + step);
        public void CreateIndex(string index, string columns, bool primary, bool unique) =>
            Store.Change(file, $"index.{name}.{index}", columns + (primary ? " primary" : "") + (unique ? " unique" : ""));
    }
}

namespace VistaDB.Provider
{
    public class VistaDBConnection(string connectionString)
    {
        internal readonly string DataSource = Regex.Match(connectionString, "Data Source=([^;]*)").Groups[1].Value;

        /// <summary>
        /// This stub's Open only checks that the Data Source file exists, while the VistaDB
        /// provider opens the database; nothing stays open, so Close and Dispose have nothing to
        /// do.
        /// </summary>
        public void Open() { if (!File.Exists(DataSource)) throw new FileNotFoundException("No database", DataSource); }
        public void Close() { }
        public void Dispose() { }
    }

    public class VistaDBParameterCollection
    {
        readonly Dictionary<string, StrongBox<object>> parameters = new();

        public StrongBox<object> this[string name] => parameters[name];
        public void Add(string name, object value) => parameters[name] = new StrongBox<object>(value);
    }

    public class VistaDBCommand(string commandText, VistaDBConnection connection)
    {
        public VistaDBParameterCollection Parameters { get; } = new();

        Match Parse(string pattern) => Regex.Match(commandText, "^" + pattern + "$", RegexOptions.IgnoreCase);

        public int ExecuteNonQuery()
        {
            string file = connection.DataSource;
            Match m;
            // Only these three statement forms are understood, each matched against the whole text
            // case-insensitively; any other SQL throws NotSupportedException, where the VistaDB
            // engine would run it.
            if ((m = Parse(@"CREATE ASSEMBLY (\w+) FROM '([^']*)'")).Success)
                Store.Change(file, "assembly." + m.Groups[1], Convert.ToBase64String(File.ReadAllBytes(m.Groups[2].Value)));
            else if ((m = Parse(@"CREATE PROCEDURE (\w+) AS EXTERNAL NAME '(\w+)\.([\w.]+)\.(\w+)'")).Success)
                Store.Change(file, "procedure." + m.Groups[1], $"{m.Groups[2]} {m.Groups[3]} {m.Groups[4]}");
            else if ((m = Parse(@"DROP ASSEMBLY (\w+)")).Success)
                Store.Change(file, "assembly." + m.Groups[1], null);
            else
                throw new NotSupportedException(commandText);
            return 1;
        }

        // Runs exec Name('literal'): the procedure's method, loaded from its stored assembly.
        public VistaDBDataReader ExecuteReader()
        {
            Match m = Parse(@"exec (\w+)\('([^']*)'\)");
            if (!m.Success)
                throw new NotSupportedException(commandText);
            Dictionary<string, string> objects = Store.Read(connection.DataSource);
            string[] external = objects["procedure." + m.Groups[1]].Split(' ');
            Assembly assembly = Assembly.Load(Convert.FromBase64String(objects["assembly." + external[0]]));
            MethodInfo method = assembly.GetType(external[1], true).GetMethod(external[2]);
            return new VistaDBDataReader(method.Invoke(null, new object[] { m.Groups[2].Value }));
        }
    }

    public class VistaDBDataReader(object value)
    {
        bool read;

        public bool Read() => value != null && !read && (read = true);
        public string GetString(int ordinal) => (string)new[] { value }[ordinal];
        public void Close() { }
        public void Dispose() { }
    }
}
