/*
 * Builds a text description of every table in a database snapshot embedded in this assembly,
 * listing each table's indexes, the foreign keys it holds and the foreign keys that point at it.
 * GetTableDependencies is the single entry point and runs a fixed pipeline. First it resolves and
 * loads the snapshot stream into a SQL Compare Database. GetReferencedTables turns that into
 * nested Table models carrying indexes and outgoing keys. GetReferencingTables then adds inverted
 * copies of those keys as incoming references on each target table. The Build* methods serialise
 * the result into bracketed sections, and each stage wraps failures in an exception carrying a
 * stage-specific message.
 */
using System;
using System.IO;
using System.Xml;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using RedGate.SQLCompare.Engine;

namespace Plugin.ScriptEngine.Synchronisation
{
    public class DatabaseDependencyGenerator
    {
        /// <summary>
        /// One column pairing inside a foreign key; the constructor stores its first argument as
        /// DependentFieldName. For an outgoing key, DependentFieldName is the column in the
        /// referenced table and FieldName is the local column. GetReferencingTables swaps the two
        /// when it builds the incoming copy.
        /// </summary>
        class FieldPair
        {
            string m_DependentFieldName;
            string m_FieldName;

            public string DependentFieldName
            {
                get { return m_DependentFieldName; }
                set { m_DependentFieldName = value; }
            }

            public string FieldName
            {
                get { return m_FieldName; }
                set { m_FieldName = value; }
            }

            public FieldPair(string referencedFieldName, string fieldName)
            {
                m_DependentFieldName = referencedFieldName;
                m_FieldName = fieldName;
            }

        }

        /// <summary>
        /// Flattened copy of a snapshot index: name, primary/clustered/unique flags and its column
        /// names in the order the snapshot lists them, which is also the order BuildIndexesString
        /// writes them.
        /// </summary>
        class Index
        {
            string m_IndexName;
            bool m_Primary;
            bool m_Clustered;
            bool m_Unique;
            List<string> m_Fields;

            public string IndexName
            {
                get { return m_IndexName; }
                set { m_IndexName = value; }
            }

            public bool Primary
            {
                get { return m_Primary; }
                set { m_Primary = value; }
            }

            public bool Clustered
            {
                get { return m_Clustered; }
                set { m_Clustered = value; }
            }

            public bool Unique
            {
                get { return m_Unique; }
                set { m_Unique = value; }
            }

            public List<string> Fields
            {
                get { return m_Fields; }
                set { m_Fields = value; }
            }

            public Index(string indexName)
            {
                m_IndexName = indexName;
                m_Fields = new List<string>();
            }

        }


        /// <summary>
        /// Named foreign key plus its ordered column pairs. ReferencedTableName holds the table the
        /// key points to for an outgoing key, but holds the table that owns the key when it sits in
        /// a Table's ReferencingFields list.
        /// </summary>
        class ForeignKey
        {
            string m_ForeignKeyName;
            string m_ReferencedTableName;
            List<FieldPair> m_ForeignFieldPairs;

            public string ForeignKeyName
            {
                get { return m_ForeignKeyName; }
                set { m_ForeignKeyName = value; }
            }

            public string ReferencedTableName
            {
                get { return m_ReferencedTableName; }
                set { m_ReferencedTableName = value; }
            }

            public List<FieldPair> FieldPairs
            {
                get { return m_ForeignFieldPairs; }
                set { m_ForeignFieldPairs = value; }
            }

            public ForeignKey()
                : this(string.Empty, string.Empty)
            { }

            public ForeignKey(string foreignKeyName, string referencedTableName)
            {
                m_ForeignKeyName = foreignKeyName;
                m_ReferencedTableName = referencedTableName;
                m_ForeignFieldPairs = new List<FieldPair>();
            }

        }

        /// <summary>
        /// Per-table model. ReferencedFields holds the keys this table declares (outgoing), and
        /// ReferencingFields holds keys declared by other tables that point here (incoming), filled
        /// only by GetReferencingTables.
        /// </summary>
        class Table
        {
            string m_TableName;
            List<Index> m_Indexes;
            List<ForeignKey> m_ReferencingFields;
            List<ForeignKey> m_ReferencedFields;

            public List<Index> Indexes
            {
                get { return m_Indexes; }
                set { m_Indexes = value; }
            }

            public List<ForeignKey> ReferencingFields
            {
                get { return m_ReferencingFields; }
                set { m_ReferencingFields = value; }
            }

            public List<ForeignKey> ReferencedFields
            {
                get { return m_ReferencedFields; }
                set { m_ReferencedFields = value; }
            }

            public string TableName
            {
                get { return m_TableName; }
                set { m_TableName = value; }
            }
           
            public Table()
                : this(string.Empty)
            { }

            public Table(string tableName)
            {
                m_TableName = tableName;
                m_Indexes = new List<Index>();
                m_ReferencingFields = new List<ForeignKey>();
                m_ReferencedFields = new List<ForeignKey>();
            } 

            /// <summary>
            /// Shallow copy: the three lists are new, but they hold the same Index and ForeignKey
            /// objects as the source. Adding to the clone's lists leaves the original untouched,
            /// while changing a shared element would affect both.
            /// </summary>
            public Table Clone()
            {
                Table result = new Table(this.TableName);
                
                // Copy indexes
                foreach (Index i in Indexes)
                    result.Indexes.Add(i);

                // Copy referenced fields
                foreach (ForeignKey rf in ReferencedFields)
                    result.ReferencedFields.Add(rf);

                // Copy referencing fields
                foreach (ForeignKey refeFields in ReferencingFields)
                    result.ReferencingFields.Add(refeFields);

                return result;
            }

        }



      

        /// <summary>
        /// Order matters: incoming references can only be derived after every table's outgoing keys
        /// exist. Any failure in a stage arrives here already wrapped once, and is wrapped again so
        /// the outermost message is the generic one.
        /// </summary>
        public static string GetTableDependencies()
        {
            try
            {
                // Load Synchronize reference database
                Database db = new Database();
                // The using block disposes the resource stream as soon as the snapshot has been
                // read into db.
                using (Stream snapshot = GetSnapshotReferenceDatabase())
                    db.LoadFromStream(snapshot);
  
                // First instance 
                List<Table> tables = GetReferencedTables(db);
                
                // Extend referenced tables with referencing fields
                tables = GetReferencingTables(tables);

                return BuildTableDependenciesString(tables);
            }
            catch (Exception ex)
            {
                throw new Exception("Kunde inte generera tabelldefinitioner från referensdatabas.", ex);
            }
        }

        /// <summary>
        /// Read name of Snapshot reference database from SyncPoints file.
        /// </summary>
        /// <returns>Snapshot reference database stream.</returns>
        private static Stream GetSnapshotReferenceDatabase()
        {
            try
            {
                Assembly assm = Assembly.GetExecutingAssembly();
                // The resource name is the assembly's namespace path plus the file name, so the
                // XML must be embedded under that exact logical name.
                Stream strmSyncPoints = assm.GetManifestResourceStream("Plugin.ScriptEngine.Synchronisation.Syncpoints.SyncPoints.xml");
                XmlDocument docSyncPoints = new XmlDocument();
                // The XML stream is disposed right after loading; only the snapshot stream
                // returned below is handed to the caller, who must dispose it.
                using (strmSyncPoints)
                    docSyncPoints.Load(strmSyncPoints);

                // The snapshot resource name comes from the text of the first
                // CleanPoint/SnapshotFile element and is appended to the same namespace prefix as
                // the XML.
                XmlNode snapshotFileNode = docSyncPoints.SelectSingleNode("//SyncPoints/CleanPoint/SnapshotFile");
                if (snapshotFileNode != null)
                    return assm.GetManifestResourceStream("Plugin.ScriptEngine.Synchronisation.Syncpoints." + snapshotFileNode.InnerText);
                // This throw is inside the try, so callers receive the wrapper from the catch
                // below with this message as its inner exception.
                throw new Exception("Kunde inte hitta referensdatabasens namn.");
            }
            catch (Exception ex)
            {
                throw new Exception("Kunde inte ladda referensdatabas.", ex);
            }
        }

        /// <summary>
        /// Get all referenced tables in database
        /// </summary>
        /// <param name="targetDatabase">Target database.</param>
        /// <returns>List of referenced tables.</returns>
        private static List<Table> GetReferencedTables(Database targetDatabase)
        {
            try
            {
                List<Table> tables = new List<Table>();

                foreach (RedGate.SQLCompare.Engine.Table tbl in targetDatabase.Tables)
                {
                    // Tables whose name already appears in the list are skipped, so a repeated
                    // name keeps only its first definition. string.Compare here is case-sensitive.
                    if (tables.Exists(delegate(Table suspect) { return string.Compare(suspect.TableName, tbl.Name) == 0; }) == false)
                    {
                        Table table = new Table(tbl.Name);
                        
                        // Get foreign keys
                        foreach (RedGate.SQLCompare.Engine.ForeignKey key in tbl.ForeignKeys)
                        {
                            // Keys with a name already recorded for this table are skipped,
                            // keeping the first. Only keys are deduplicated this way; indexes
                            // below are added without a name check.
                            if (table.ReferencedFields.Exists(delegate(ForeignKey suspect) { return string.Compare(suspect.ForeignKeyName, key.Name) == 0; }) == false)
                            {
                                ForeignKey foreignKey = new ForeignKey(key.Name, key.ReferencedTable.Name);
                                // Columns are paired by position: the i-th local column is matched
                                // with the i-th referenced column, so a two-column key
                                // (A,B)->(X,Y) yields pairs (X,A) and (Y,B) as
                                // (DependentFieldName, FieldName). The loop is driven by the local
                                // column count.
                                for (int i = 0; i < key.Fields.Count; i++)
                                {
                                    foreignKey.FieldPairs.Add(new FieldPair(key.ReferencedFields[i].Name, key.Fields[i].Name));
                                }

                                table.ReferencedFields.Add(foreignKey);
                            }
                        }

                        // Get indexes
                        foreach (RedGate.SQLCompare.Engine.Index index in tbl.Indexes)
                        {
                            // Each snapshot index becomes one Index with its three flags and
                            // column names copied in snapshot order.
                            Index i = new Index(index.Name);
                            i.Clustered = index.Clustered;
                            i.Primary = index.PrimaryKey;
                            i.Unique = index.Unique;

                            foreach (Field field in index.Fields)
                            {
                                i.Fields.Add(field.Name);
                            }

                            table.Indexes.Add(i);
                        }

                        tables.Add(table);
                    }
                }

                return tables;
            }
            catch (Exception ex)
            {
                throw new Exception("Skapandet av refererade fält misslyckades.", ex);
            }
        }

        /// <summary>
        /// Get referencing tables for the supplied referenced tables.
        /// </summary>
        /// <param name="referencedTables">List of referenced tables.</param>
        /// <returns>List of referenced tables enriched with referencing data.</returns>
        private static List<Table> GetReferencingTables(List<Table> referencedTables)
        {
            try
            {
                List<Table> tables = new List<Table>();

                // Builds a new list instead of changing the input, because GetTablesReferencing
                // below scans the original referencedTables for outgoing keys on every pass.
                foreach (Table table in referencedTables)
                {
                    // Starting from a clone keeps the indexes and outgoing keys while giving each
                    // result table its own ReferencingFields list to fill.
                    Table resultTable = table.Clone();

                    // Get still-referenced table definition (for foreign fields)
                    List<Table> targets = GetTablesReferencing(referencedTables, table.TableName);
                    foreach (Table tbl in targets)
                    {
                        // There should only be a single foreign key, but we're looping with foreach anyway, just to cover even the most odd scenario
                        foreach (ForeignKey k in tbl.ReferencedFields)
                        {
                            // Only keys of the referencing table that point at the current table
                            // are inverted. A table with two keys to the same target contributes
                            // both, and a self-referencing table contributes its own key to
                            // itself.
                            if (string.Compare(k.ReferencedTableName, table.TableName) == 0)
                            {
                                // In the inverted key ReferencedTableName names the referencing
                                // table, and the pair is swapped so that DependentFieldName is
                                // that table's column and FieldName is this table's column. For
                                // example, OrderLines.OrderId -> Orders.Id becomes, on Orders, key
                                // (name, "OrderLines") with pair ("OrderId", "Id").
                                ForeignKey key = new ForeignKey(k.ForeignKeyName, tbl.TableName);
                                foreach (FieldPair pair in k.FieldPairs)
                                    key.FieldPairs.Add(new FieldPair(pair.FieldName, pair.DependentFieldName));
                                resultTable.ReferencingFields.Add(key);
                            }
                        }
                    }

                    tables.Add(resultTable);
                }

                return tables;
            }
            catch (Exception ex)
            {
                throw new Exception("Skapandet av refererande fält misslyckades.", ex);
            }
        }

        /// <summary>
        /// Get all table that references the supplied table.
        /// </summary>
        /// <param name="referencedTables">All referenced tables.</param>
        /// <param name="tableName">Name of table to find references to.</param>
        /// <returns>List of tables referencing the supplied table.</returns>
        private static List<Table> GetTablesReferencing(List<Table> referencedTables, string tableName)
        {
            try
            {
                List<Table> returnTable = new List<Table>();

                // A table is returned once even if several of its keys point to tableName, so the
                // caller's loop over that table's keys does not add the same key twice. The name
                // match here uses ==, an ordinal comparison.
                foreach (Table table in referencedTables)
                {
                    foreach (ForeignKey referencedField in table.ReferencedFields)
                    {
                        if (referencedField.ReferencedTableName == tableName)
                        {
                            if (returnTable.Exists(delegate(Table suspect) { return string.Compare(suspect.TableName, table.TableName) == 0; }) == false)
                                returnTable.Add(table);
                        }
                    }
                }

                return returnTable;
            }
            catch (Exception ex)
            {
                throw new Exception("Hämtning av refererande fält misslyckades för tabellen " + tableName + ".", ex);
            }
        }

        /// <summary>
        /// Converts table definitions to a string.
        /// </summary>
        /// <param name="tables">Table definitions.</param>
        /// <returns>Table definitions as a string.</returns>
        private static string BuildTableDependenciesString(List<Table> tables)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Each table becomes one block: a header line, the index, outgoing-key and
                // incoming-key sections in that fixed order, a closing line, then two blank lines
                // as separator. Tables appear in the order of the snapshot's Tables collection.
                foreach (Table table in tables)
                {
                    sb.AppendLine("[OBJEKT]=" + table.TableName);
                    BuildIndexesString(table, sb);
                    BuildReferencedFieldsString(table, sb);
                    BuildReferencingFieldsString(table, sb);
                    sb.AppendLine("[OBJEKT END]=" + table.TableName);
                    sb.AppendLine();
                    sb.AppendLine();
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Kunde inte generera tabelldefinitioner.", ex);
            }
        }

        /// <summary>
        /// Builds string for indexes definition.
        /// </summary>
        /// <param name="table">Table definition.</param>
        /// <param name="sb">StringBuilder holding the final result.</param>
        private static void BuildIndexesString(Table table, StringBuilder sb)
        {
            try
            {
                sb.AppendLine("[Index]");
                foreach (Index index in table.Indexes)
                {
                    // One line per index in the form kind,name,clustering,uniqueness,columns. For
                    // example, a clustered unique primary key PK_T on Id gives
                    // "Primary,PK_T,clustered,Unique,Id".
                    if (index.Primary == true)
                        sb.Append("Primary");
                    else
                        sb.Append("Index");
                    sb.Append(",");
                    sb.Append(index.IndexName);
                    sb.Append(",");
                    if (index.Clustered == true)
                        sb.Append("clustered");
                    else
                        sb.Append("nonclustered");
                    sb.Append(",");
                    if (index.Unique == true)
                        sb.Append("Unique");
                    else
                        sb.Append("Non-unique");
                    sb.Append(",");

                    // Columns are joined with ';' and no trailing separator. An index with no
                    // columns leaves the line ending in the comma written just above.
                    for (int i = 0; i < index.Fields.Count; i++)
                    {
                        sb.Append(index.Fields[i]);
                        if (i != index.Fields.Count - 1)
                            sb.Append(";");
                    }
                    sb.AppendLine();
                }
                sb.AppendLine("[Index End]");
            }
            catch (Exception ex)
            {
                throw new Exception("Kunde inte lägga till refererade fält.", ex);
            }
        }


        /// <summary>
        /// Build string representing the referenced tables and their fields.
        /// </summary>
        /// <param name="table">Table definition.</param>
        /// <param name="sb">StringBuilder holding the final result.</param>
        private static void BuildReferencedFieldsString(Table table, StringBuilder sb)
        {
            try
            {
                sb.AppendLine("[Refererar fält]");
                foreach (ForeignKey referencedField in table.ReferencedFields)
                {
                    sb.Append(referencedField.ForeignKeyName);
                    sb.Append(",");
                    // Line format is keyName,localColumns,ReferencedTable.referencedColumns, with
                    // each column list joined by ';'. For example, FK_A with pairs (X,A),(Y,B) to
                    // table R gives "FK_A,A;B,R.X;Y".
                    for (int i = 0; i < referencedField.FieldPairs.Count; i++)
                    {
                        sb.Append(referencedField.FieldPairs[i].FieldName);
                        if (i != referencedField.FieldPairs.Count - 1)
                            sb.Append(";");
                    }
                    sb.Append(",");
                    sb.Append(referencedField.ReferencedTableName);
                    sb.Append(".");
                    // The second list walks the same pairs in the same order, so the n-th local
                    // column lines up with the n-th referenced column.
                    for (int i = 0; i < referencedField.FieldPairs.Count; i++)
                    {
                        sb.Append(referencedField.FieldPairs[i].DependentFieldName);
                        if (i != referencedField.FieldPairs.Count - 1)
                            sb.Append(";");
                    }
                    sb.AppendLine();
                }
                sb.AppendLine("[Refererar fält End]");
            }
            catch (Exception ex)
            {
                throw new Exception("Kunde inte lägga till refererade fält.", ex);
            }
        }

        /// <summary>
        /// Builds strings representing the tables referencing and their query.
        /// </summary>
        /// <param name="table">Table definition.</param>
        /// <param name="sb">StringBuilder holding the final result.</param>
        private static void BuildReferencingFieldsString(Table table, StringBuilder sb)
        {
            try
            {
                sb.AppendLine("[Refererande fält]");
                // Line format is keyName,ReferencingTable.referencingColumns,localColumns. With
                // the inverted pairs from GetReferencingTables, the OrderLines example gives
                // "FK,OrderLines.OrderId,Id" inside the Orders block.
                foreach (ForeignKey referencingField in table.ReferencingFields)
                {
                    sb.Append(referencingField.ForeignKeyName);
                    sb.Append(",");
                    sb.Append(referencingField.ReferencedTableName);
                    sb.Append(".");
                    for (int i = 0; i < referencingField.FieldPairs.Count; i++)
                    {
                        sb.Append(referencingField.FieldPairs[i].DependentFieldName);
                        if (i != referencingField.FieldPairs.Count - 1)
                            sb.Append(";");
                    }
                    sb.Append(",");
                    for (int i = 0; i < referencingField.FieldPairs.Count; i++)
                    {
                        sb.Append(referencingField.FieldPairs[i].FieldName);
                        if (i != referencingField.FieldPairs.Count - 1)
                            sb.Append(";");
                    }
                    sb.AppendLine();
                }
                sb.AppendLine("[Refererande fält End]");
            }
            catch (Exception ex)
            {
                throw new Exception("Kunde inte lägga till refererande fält.", ex);
            }
        }

    }
}
