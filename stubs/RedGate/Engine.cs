// The comparison engine's plain stand-in (the engine itself is not to be had here). It works at
// object level and no more: a snapshot (.snp) is its own plain XML, one element per object with
// its kind, owner, name and SQL definition, and a table also lists its indexes and foreign keys.
// A live database is read over System.Data.SqlClient with one catalog query.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using RedGate.Shared.SQL.ExecutionBlock;
using RedGate.Shared.Utils;

namespace RedGate.SQLCompare.Engine
{
    /// <summary>
    /// The kinds of database object the engine knows.
    /// </summary>
    public enum ObjectType
    {
        Table,
        View,
        StoredProcedure,
        Function,
        SqlTableValuedFunction,
        DdlTrigger,
        ExtendedProperty,
        FullTextCatalog,
        Role
    }

    public enum WarningSeverity
    {
        Low,
        High
    }

    public interface IDatabaseObject
    {
        string Name { get; }
    }

    /// <summary>
    /// One object of a database: its kind, owner (empty where it has none), name and definition.
    /// </summary>
    public class DatabaseObject : IDatabaseObject
    {
        private ObjectType m_ObjectType;
        private string m_Owner;
        private string m_Name;
        private string m_Definition;

        public DatabaseObject(ObjectType objectType, string owner, string name, string definition)
        {
            m_ObjectType = objectType;
            m_Owner = owner ?? string.Empty;
            m_Name = name;
            m_Definition = definition ?? string.Empty;
        }

        public ObjectType ObjectType
        {
            get { return m_ObjectType; }
        }

        public string Owner
        {
            get { return m_Owner; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        public string Definition
        {
            get { return m_Definition; }
        }

        /// <summary>
        /// owner.name, or the bare name where there is no owner.
        /// </summary>
        public string FullyQualifiedName
        {
            get { return m_Owner.Length == 0 ? m_Name : m_Owner + "." + m_Name; }
        }

        public override string ToString()
        {
            return FullyQualifiedName;
        }

        /// <summary>
        /// The statement that removes this object.
        /// </summary>
        internal string DropStatement()
        {
            switch (m_ObjectType)
            {
                case ObjectType.Table:
                    return "DROP TABLE " + QuotedName();
                case ObjectType.View:
                    return "DROP VIEW " + QuotedName();
                case ObjectType.StoredProcedure:
                    return "DROP PROCEDURE " + QuotedName();
                case ObjectType.Function:
                case ObjectType.SqlTableValuedFunction:
                    return "DROP FUNCTION " + QuotedName();
                case ObjectType.DdlTrigger:
                    return "DROP TRIGGER " + QuotedName() + " ON DATABASE";
            }
            throw new NotSupportedException("Cannot script a drop of " + m_ObjectType + " " + FullyQualifiedName);
        }

        private string QuotedName()
        {
            string name = "[" + m_Name.Replace("]", "]]") + "]";
            return m_Owner.Length == 0 ? name : "[" + m_Owner.Replace("]", "]]") + "]." + name;
        }
    }

    public class Field
    {
        private string m_Name;

        public Field(string name)
        {
            m_Name = name;
        }

        public string Name
        {
            get { return m_Name; }
        }
    }

    public class Index
    {
        private string m_Name;
        private bool m_Clustered;
        private bool m_PrimaryKey;
        private bool m_Unique;
        private List<Field> m_Fields = new List<Field>();

        public Index(string name, bool clustered, bool primaryKey, bool unique)
        {
            m_Name = name;
            m_Clustered = clustered;
            m_PrimaryKey = primaryKey;
            m_Unique = unique;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public bool Clustered
        {
            get { return m_Clustered; }
        }

        public bool PrimaryKey
        {
            get { return m_PrimaryKey; }
        }

        public bool Unique
        {
            get { return m_Unique; }
        }

        /// <summary>
        /// The key columns in key order.
        /// </summary>
        public List<Field> Fields
        {
            get { return m_Fields; }
        }
    }

    /// <summary>
    /// A foreign key: Fields[i] of the owning table references ReferencedFields[i] of
    /// ReferencedTable.
    /// </summary>
    public class ForeignKey
    {
        private string m_Name;
        private Table m_ReferencedTable;
        private List<Field> m_Fields = new List<Field>();
        private List<Field> m_ReferencedFields = new List<Field>();

        public ForeignKey(string name, Table referencedTable)
        {
            m_Name = name;
            m_ReferencedTable = referencedTable;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public Table ReferencedTable
        {
            get { return m_ReferencedTable; }
        }

        public List<Field> Fields
        {
            get { return m_Fields; }
        }

        public List<Field> ReferencedFields
        {
            get { return m_ReferencedFields; }
        }
    }

    public class Table : DatabaseObject
    {
        private List<Index> m_Indexes = new List<Index>();
        private List<ForeignKey> m_ForeignKeys = new List<ForeignKey>();

        public Table(string owner, string name, string definition)
            : base(ObjectType.Table, owner, name, definition)
        {
        }

        public List<Index> Indexes
        {
            get { return m_Indexes; }
        }

        public List<ForeignKey> ForeignKeys
        {
            get { return m_ForeignKeys; }
        }
    }

    /// <summary>
    /// Comparison options. The stand-in has none to set.
    /// </summary>
    public class Options
    {
        private static readonly Options s_Default = new Options();

        public static Options Default
        {
            get { return s_Default; }
        }
    }

    /// <summary>
    /// Where a live database is and the SQL login to read it with.
    /// </summary>
    public class ConnectionProperties
    {
        private string m_ServerName;
        private string m_DatabaseName;
        private string m_UserName;
        private string m_Password;

        public ConnectionProperties(string serverName, string databaseName, string userName, string password)
        {
            m_ServerName = serverName;
            m_DatabaseName = databaseName;
            m_UserName = userName;
            m_Password = password;
        }

        public string ServerName
        {
            get { return m_ServerName; }
        }

        public string DatabaseName
        {
            get { return m_DatabaseName; }
        }

        public string UserName
        {
            get { return m_UserName; }
        }

        public string Password
        {
            get { return m_Password; }
        }
    }

    /// <summary>
    /// An object found in one database only, or in both with another definition.
    /// </summary>
    public class Difference
    {
        private DatabaseObject m_ObjectIn1;
        private DatabaseObject m_ObjectIn2;
        private bool m_Selected = true;

        internal Difference(DatabaseObject objectIn1, DatabaseObject objectIn2)
        {
            m_ObjectIn1 = objectIn1;
            m_ObjectIn2 = objectIn2;
        }

        /// <summary>
        /// The object in the first database, or null where it is only in the second.
        /// </summary>
        internal DatabaseObject ObjectIn1
        {
            get { return m_ObjectIn1; }
        }

        /// <summary>
        /// The object in the second database, or null where it is only in the first.
        /// </summary>
        internal DatabaseObject ObjectIn2
        {
            get { return m_ObjectIn2; }
        }

        public string Name
        {
            get { return (m_ObjectIn1 ?? m_ObjectIn2).FullyQualifiedName; }
        }

        public ObjectType DatabaseObjectType
        {
            get { return (m_ObjectIn1 ?? m_ObjectIn2).ObjectType; }
        }

        /// <summary>
        /// Whether the difference goes into the script that Work builds.
        /// </summary>
        public bool Selected
        {
            get { return m_Selected; }
            set { m_Selected = value; }
        }
    }

    public class Differences : IEnumerable<Difference>
    {
        private List<Difference> m_Items = new List<Difference>();

        internal void Add(Difference difference)
        {
            m_Items.Add(difference);
        }

        public int Count
        {
            get { return m_Items.Count; }
        }

        public IEnumerator<Difference> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A warning about a statement in a built script.
    /// </summary>
    public class Message
    {
        private WarningSeverity m_WarningSeverity;
        private DatabaseObject m_DatabaseObject;
        private string m_Text;

        public Message(WarningSeverity warningSeverity, DatabaseObject databaseObject, string text)
        {
            m_WarningSeverity = warningSeverity;
            m_DatabaseObject = databaseObject;
            m_Text = text;
        }

        public WarningSeverity WarningSeverity
        {
            get { return m_WarningSeverity; }
        }

        public DatabaseObject DatabaseObject
        {
            get { return m_DatabaseObject; }
        }

        public string Text
        {
            get { return m_Text; }
        }
    }

    /// <summary>
    /// Builds a synchronization script from differences.
    /// </summary>
    public class Work
    {
        private ExecutionBlock m_ExecutionBlock;
        private List<Message> m_Warnings = new List<Message>();

        public event StatusEventHandler Status;

        public ExecutionBlock ExecutionBlock
        {
            get { return m_ExecutionBlock; }
        }

        public List<Message> Warnings
        {
            get { return m_Warnings; }
        }

        /// <summary>
        /// Builds the statements that make one database of the comparison like the other, for
        /// the selected differences only: drops first, in reverse order, then creates in order.
        /// </summary>
        /// <param name="runOnSecond">True to change the second database (the one passed to
        /// CompareWith) into the first, false for the other way round.</param>
        public void BuildFromDifferences(Differences differences, Options options, bool runOnSecond)
        {
            // The options argument is ignored in this stub, while the engine's script depends on
            // its option flags. The order here also follows only the list of differences, not the
            // dependencies between objects that the engine works out.
            m_ExecutionBlock = new ExecutionBlock();
            m_Warnings.Clear();
            var drops = new List<string>();
            var creates = new List<string>();
            int done = 0;
            foreach (Difference difference in differences)
            {
                done++;
                if (!difference.Selected)
                {
                    continue;
                }
                DatabaseObject wanted = runOnSecond ? difference.ObjectIn1 : difference.ObjectIn2;
                DatabaseObject present = runOnSecond ? difference.ObjectIn2 : difference.ObjectIn1;
                if (present != null)
                {
                    // In this stub a differing table is always dropped and created again, losing
                    // its data, whereas the engine alters a table in place where it can.
                    drops.Insert(0, present.DropStatement());
                    if (present.ObjectType == ObjectType.Table)
                    {
                        m_Warnings.Add(new Message(WarningSeverity.High, present, "The table is dropped and its data is lost."));
                    }
                }
                if (wanted != null)
                {
                    creates.Add(wanted.Definition);
                }
                if (Status != null)
                {
                    Status(this, new StatusEventArgs("Scripting " + difference.Name, done * 100 / differences.Count));
                }
            }
            m_ExecutionBlock.Statements.AddRange(drops);
            m_ExecutionBlock.Statements.AddRange(creates);
        }
    }

    /// <summary>
    /// A database's schema, loaded from a snapshot or registered from a live database.
    /// </summary>
    public class Database : IDisposable
    {
        /// <summary>
        /// The catalog query Register sends: kind, owner, name and definition of every object.
        /// </summary>
        private const string CatalogQuery = "select o.type_desc, schema_name(o.schema_id), o.name, object_definition(o.object_id) from sys.objects o where o.is_ms_shipped = 0";

        private static readonly Dictionary<string, ObjectType> s_TypesByDescription = new Dictionary<string, ObjectType>
        {
            { "USER_TABLE", ObjectType.Table },
            { "VIEW", ObjectType.View },
            { "SQL_STORED_PROCEDURE", ObjectType.StoredProcedure },
            { "SQL_SCALAR_FUNCTION", ObjectType.Function },
            { "SQL_TABLE_VALUED_FUNCTION", ObjectType.SqlTableValuedFunction },
            { "SQL_TRIGGER", ObjectType.DdlTrigger }
        };

        private List<DatabaseObject> m_Objects = new List<DatabaseObject>();

        public event StatusEventHandler Status;

        public List<DatabaseObject> Objects
        {
            get { return m_Objects; }
        }

        public IEnumerable<Table> Tables
        {
            get { return m_Objects.OfType<Table>(); }
        }

        public IEnumerable<DatabaseObject> StoredProcedures
        {
            get { return m_Objects.FindAll(o => o.ObjectType == ObjectType.StoredProcedure); }
        }

        /// <summary>
        /// Scalar and table-valued functions.
        /// </summary>
        public IEnumerable<DatabaseObject> Functions
        {
            get { return m_Objects.FindAll(o => o.ObjectType == ObjectType.Function || o.ObjectType == ObjectType.SqlTableValuedFunction); }
        }

        public IEnumerable<DatabaseObject> DdlTriggers
        {
            get { return m_Objects.FindAll(o => o.ObjectType == ObjectType.DdlTrigger); }
        }

        /// <summary>
        /// Reads a snapshot.
        /// </summary>
        public void LoadFromStream(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            var document = new XmlDocument();
            document.Load(stream);
            m_Objects.Clear();
            var keyTargets = new Dictionary<XmlElement, Table>();
            foreach (XmlElement element in document.SelectNodes("/Snapshot/Object"))
            {
                var objectType = (ObjectType)Enum.Parse(typeof(ObjectType), element.GetAttribute("Type"));
                string owner = element.GetAttribute("Owner");
                string name = element.GetAttribute("Name");
                string definition = element["Definition"] == null ? string.Empty : element["Definition"].InnerText;
                if (objectType != ObjectType.Table)
                {
                    m_Objects.Add(new DatabaseObject(objectType, owner, name, definition));
                    continue;
                }
                var table = new Table(owner, name, definition);
                foreach (XmlElement indexElement in element.SelectNodes("Index"))
                {
                    var index = new Index(indexElement.GetAttribute("Name"), IsTrue(indexElement, "Clustered"),
                        IsTrue(indexElement, "PrimaryKey"), IsTrue(indexElement, "Unique"));
                    foreach (XmlElement field in indexElement.SelectNodes("Field"))
                    {
                        index.Fields.Add(new Field(field.GetAttribute("Name")));
                    }
                    table.Indexes.Add(index);
                }
                foreach (XmlElement keyElement in element.SelectNodes("ForeignKey"))
                {
                    keyTargets.Add(keyElement, table);
                }
                m_Objects.Add(table);
            }
            // Keys are read once every table is known, so a key may reference a table listed later.
            foreach (KeyValuePair<XmlElement, Table> keyTarget in keyTargets)
            {
                string referenced = keyTarget.Key.GetAttribute("ReferencedTable");
                Table referencedTable = (Table)m_Objects.Find(o => o is Table && o.Name == referenced) ?? new Table(string.Empty, referenced, null);
                var key = new ForeignKey(keyTarget.Key.GetAttribute("Name"), referencedTable);
                foreach (XmlElement field in keyTarget.Key.SelectNodes("Field"))
                {
                    key.Fields.Add(new Field(field.GetAttribute("Name")));
                    key.ReferencedFields.Add(new Field(field.GetAttribute("References")));
                }
                keyTarget.Value.ForeignKeys.Add(key);
            }
        }

        private static bool IsTrue(XmlElement element, string attribute)
        {
            return element.GetAttribute(attribute) == "true";
        }

        /// <summary>
        /// Writes the schema as a snapshot that LoadFromStream reads.
        /// </summary>
        public void SaveToDisk(string fileName)
        {
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                writer.WriteStartElement("Snapshot");
                foreach (DatabaseObject databaseObject in m_Objects)
                {
                    writer.WriteStartElement("Object");
                    writer.WriteAttributeString("Type", databaseObject.ObjectType.ToString());
                    writer.WriteAttributeString("Owner", databaseObject.Owner);
                    writer.WriteAttributeString("Name", databaseObject.Name);
                    writer.WriteElementString("Definition", databaseObject.Definition);
                    var table = databaseObject as Table;
                    if (table != null)
                    {
                        foreach (Index index in table.Indexes)
                        {
                            writer.WriteStartElement("Index");
                            writer.WriteAttributeString("Name", index.Name);
                            writer.WriteAttributeString("PrimaryKey", index.PrimaryKey ? "true" : "false");
                            writer.WriteAttributeString("Clustered", index.Clustered ? "true" : "false");
                            writer.WriteAttributeString("Unique", index.Unique ? "true" : "false");
                            foreach (Field field in index.Fields)
                            {
                                writer.WriteStartElement("Field");
                                writer.WriteAttributeString("Name", field.Name);
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                        foreach (ForeignKey key in table.ForeignKeys)
                        {
                            writer.WriteStartElement("ForeignKey");
                            writer.WriteAttributeString("Name", key.Name);
                            writer.WriteAttributeString("ReferencedTable", key.ReferencedTable.Name);
                            for (int i = 0; i < key.Fields.Count; i++)
                            {
                                writer.WriteStartElement("Field");
                                writer.WriteAttributeString("Name", key.Fields[i].Name);
                                writer.WriteAttributeString("References", key.ReferencedFields[i].Name);
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads the objects of a live database over a SQL login. The options may be null.
        /// </summary>
        public void Register(ConnectionProperties connectionProperties, Options options)
        {
            // The options argument is ignored in this stub, unlike the engine, where options
            // govern what registration reads.
            RaiseStatus("Registering " + connectionProperties.DatabaseName + " on " + connectionProperties.ServerName, 0);
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = connectionProperties.ServerName;
            builder.InitialCatalog = connectionProperties.DatabaseName;
            builder.UserID = connectionProperties.UserName;
            builder.Password = connectionProperties.Password;
            m_Objects.Clear();
            using (var connection = new SqlConnection(builder.ConnectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(CatalogQuery, connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ObjectType objectType = s_TypesByDescription[reader.GetString(0)];
                        string owner = reader.IsDBNull(1) ? null : reader.GetString(1);
                        string definition = reader.IsDBNull(3) ? null : reader.GetString(3);
                        // Tables registered here get empty Indexes and ForeignKeys lists in this
                        // stub, unlike the engine, which reads both from the live database; only
                        // LoadFromStream fills them.
                        m_Objects.Add(objectType == ObjectType.Table
                            ? new Table(owner, reader.GetString(2), definition)
                            : new DatabaseObject(objectType, owner, reader.GetString(2), definition));
                    }
                }
            }
            RaiseStatus(string.Format("Registered {0} objects", m_Objects.Count), 100);
        }

        /// <summary>
        /// One difference per object found in one database only, or in both with another
        /// definition. This database is the first, the other the second.
        /// </summary>
        public Differences CompareWith(Database other, Options options)
        {
            // The options argument is ignored in this stub. Two matched objects differ here only
            // when their trimmed definition texts differ, while the engine's comparison follows
            // its option flags.
            var differences = new Differences();
            foreach (DatabaseObject databaseObject in m_Objects)
            {
                DatabaseObject match = other.Find(databaseObject);
                if (match == null || match.Definition.Trim() != databaseObject.Definition.Trim())
                {
                    differences.Add(new Difference(databaseObject, match));
                }
            }
            foreach (DatabaseObject databaseObject in other.m_Objects)
            {
                if (Find(databaseObject) == null)
                {
                    differences.Add(new Difference(null, databaseObject));
                }
            }
            return differences;
        }

        private DatabaseObject Find(DatabaseObject like)
        {
            return m_Objects.Find(o => o.ObjectType == like.ObjectType
                && string.Equals(o.FullyQualifiedName, like.FullyQualifiedName, StringComparison.OrdinalIgnoreCase));
        }

        private void RaiseStatus(string message, int percentage)
        {
            if (Status != null)
            {
                Status(this, new StatusEventArgs(message, percentage));
            }
        }

        public void Dispose()
        {
            m_Objects.Clear();
        }
    }
}
