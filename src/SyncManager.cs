using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Xml;
using RedGate.SQLCompare.Engine;
using RedGate.Shared.SQL.ExecutionBlock;
using RedGate.Shared.Utils;
using ScriptEngineInterface;

namespace Plugin.ScriptEngine.Synchronisation
{
    public class SyncManager : Reportable
    {
        private Database databaseFrom;
        private Database databaseTo;
        private Differences differences;
        private Work work;
        private ExecutionBlock executionBlock;

        private Options SQLComparisonOptions;

        private SqlConnectionStringBuilder ConnectionSource;

        private PermissionElevator permissionElevator;

        /// <summary>
        /// Loaded once in the constructor from the embedded SyncPoints.xml and sorted by version.
        /// </summary>
        private List<SyncPoint> syncPoints;
        private static readonly string[] ApprovedSnapshotFiles = new[] {
            "LevBas20092_137_0.snp", "LevBas20091_12_0.snp", "LevBas20081.snp",
            "LevBas20072.snp", "LevBas20082_70_0.snp", "LevBas20101_40_0.snp" };
        
        private PasswordProviderDelegate elevationProvider;

        /// <summary>
        /// Creates a new instance of the SyncManager class.
        /// </summary>
        public SyncManager(string connectionString)
        {
            // If unit testing, do not attempt to set connection
            if (!connectionString.Equals("UNITTEST"))
            {
                // With "UNITTEST", ConnectionSource stays null until SetCurrentDatabase is called.
                // Any database operation before that fails.
                SetCurrentDatabase(new SqlConnectionStringBuilder(connectionString));
            }
            LoadSyncPoints();
        }

        /// <summary>
        /// Sets connection to specified database. Intended for unit testing.
        /// </summary>
        /// <param name="builder">builder containing connectionstring</param>
        public void SetCurrentDatabase(SqlConnectionStringBuilder builder)
        {
            ConnectionSource = builder;
        }

        /// <summary>
        /// Kollar om versionsnumret är placerat som en synkpunkt
        /// </summary>
        /// <param name="v">Versionsnumret som ska testas</param>
        /// <returns>Är <code>true</code> om versionsnumret är en synkpunkt, <code>false</code> om versionsnumret inte är det.</returns>
        public bool HasSyncpoint(Version v)
        {
            return FindSyncpoint(v) != null;
        }
        
        public SyncPoint FindSyncpoint(Version v)
        {
            // Matches on Version equality, so "1.2" and "1.2.0" are different sync points.
            return SyncPoints.Find(sp => v.Equals(sp.Version));
        }

        public Stream GetSyncPointStream(SyncPoint sp)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The filename is appended to the embedded resource folder. An unknown name gives a
            // null stream rather than an exception.
            return assembly.GetManifestResourceStream("Plugin.ScriptEngine.Synchronisation.Syncpoints." + sp.Filename);
        }

        /// <summary>
        /// Loads the differnt sync points (and snapshotfiles) from the embedded resource.
        /// </summary>
        private void LoadSyncPoints()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // SyncPoints.xml must be embedded under this exact name, or Load receives a null
            // stream.
            var stream = assembly.GetManifestResourceStream("Plugin.ScriptEngine.Synchronisation.Syncpoints.SyncPoints.xml");
            syncPoints = new List<SyncPoint>();
            
            XmlDocument doc = new XmlDocument();
            using (stream)
                doc.Load(stream);
            XmlNode node = doc.SelectSingleNode("SyncPoints");

            if (node != null)
            {
                XmlNodeList points = node.SelectNodes("SyncPoint");

                foreach (XmlNode point in points)
                {
                    var sp = new SyncPoint();

                    var ver = point.SelectNodes("Version");
                    // Each SyncPoint element must contain Version and SnapshotFile children. A
                    // missing one makes the indexer return null and stops the loading.
                    var vernode = ver[0];
                    sp.Version = new Version(vernode.InnerText);
                    var snapnode = point.SelectNodes("SnapshotFile");
                    XmlNode snapshot = snapnode[0];
                    sp.Filename = snapshot.InnerText;
                    SyncPoints.Add(sp);
                }
            }
            // Sorting uses SyncPoint.CompareTo, so the list is kept in ascending version order.
            SyncPoints.Sort();
        }

        /// <summary>
        /// Gets the sync points loaded from the embedded resource.
        /// </summary>
        public List<SyncPoint> SyncPoints
        {
            get { return syncPoints; }
        }

        /// <summary>
        /// Synchronizes the database.
        /// </summary>
        /// <param name="snapshotFile">The snapshot file.</param>
        public void SynchronizeDatabase(string snapshotFile)
        {
            OnItemStarted();
            OnProgressUpdate(0);
            OnInfo("Synkroniserar med synkroniseringsfil [{0}].", snapshotFile);
            string grantedLogin = null;
            try
            {
                SQLComparisonOptions = Options.Default;
                // Bundled snapshots on this list skip the naming check below, so objects in them
                // may break the prefix rules; any other snapshot must pass it before anything is
                // changed.
                bool preExisting = Array.Exists(ApprovedSnapshotFiles, match => match == snapshotFile);
                RegisterDatabases(snapshotFile);
                OnProgressUpdate(0.2f);
                // The naming check needs databaseTo, so it runs only after RegisterDatabases has
                // loaded the snapshot.
                if (!preExisting)
                {
                    CheckForBadNames();
                }
                using (var connection = new SqlConnection(ConnectionSource.ConnectionString))
                {
                    connection.Open();
                    // The permission is set up before the comparison, which reads the live schema
                    // through a separate registration that uses the same credentials.
                    grantedLogin = GrantViewServerStateToDbUserIfRequired(connection);
                }
                CompareDatabases();
                OnProgressUpdate(0.4f);
                BuildSyncronisationScript();
                OnProgressUpdate(0.6f);
                RunSynchronizationScript();
                OnProgressUpdate(0.8f);
                CleanUpResources();
                OnProgressUpdate(1);
                OnItemFinished();

            }
            catch(Exception e)
            {
                OnError("Fel vid synkronisering mot leveransdatabas: {0}", e, e.Message);
                // The error is logged, the resources are cleaned up and the error is rethrown,
                // so callers still see the failure.
                CleanUpResources();
                throw;
            }
            finally
            {
                // A permission granted by this call is denied again, on success and on failure.
                if (grantedLogin != null)
                {
                    this.PermissionElevator.DenyViewServerStateToDbUser(grantedLogin);
                }
            }
        }

        /// <summary>
        /// Every object name must start with one of the prefixes, and the comparison is
        /// case-sensitive. The first object that fails stops the whole synchronization with an
        /// exception.
        /// </summary>
        private static void CheckValid(IEnumerable objects, params string[] prefixes)
        {
            foreach (IDatabaseObject dbObject in objects)
            {
                if (!Array.Exists(prefixes, match => dbObject.Name.StartsWith(match)))
                {
                    throw new Exception(string.Format("Databasobjektet {0} följer inte Cydemex Lön AB:s namnstandard.", dbObject.Name));
                }
            }
        }

        private void CheckForBadNames()
        {
            CheckValid(databaseTo.StoredProcedures, "spi");
            CheckValid(databaseTo.Functions, "fni");
            CheckValid(databaseTo.DdlTriggers, "tri");
        }

        private void work_Status(object sender, StatusEventArgs e)
        {
            // Status events with no message are dropped entirely, including their percentage.
            if ((e == null) || (e.Message == null))
            {
                return;
            }
            if (e.Message.Length > 0)
            {
                OnInfo(e.Message);
            }

            // The engine reports 0 to 100, and this is scaled to the 0 to 1 range used by
            // OnProgressUpdate. For example, 40 becomes 0.4.
            OnProgressUpdate(e.Percentage/100.0f);
        }

        private void executor_Status(object sender, StatusEventArgs e)
        {
            if ((e == null) || (e.Message == null))
            {
                return;
            }
            if (e.Message.Length > 0)
            {
                OnDebug(e.Message);
            }
        }


        private void work_BuildStatus(object sender, StatusEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            OnProgressUpdate(e.Percentage/100.0f);
        }

        private void RegisterDatabases(string fileName)
		{
			OnInfo("Registrerar databaser...");
			
			// Register databases
			databaseFrom = new Database();
            databaseFrom.Status += work_Status;
            databaseTo = new Database();
            databaseTo.Status += work_Status;
            
			databaseFrom.Register(new ConnectionProperties(ConnectionSource.DataSource,
                ConnectionSource.InitialCatalog, ConnectionSource.UserID,
                                                                 ConnectionSource.Password), SQLComparisonOptions);

            try
            {
		        var assembly = this.GetType().Assembly;
		        // The resource name must match the embedded path exactly; otherwise the stream
		        // comes back null and the load fails.
		        using (Stream snapshot = assembly.GetManifestResourceStream("Plugin.ScriptEngine.Synchronisation.Syncpoints." + fileName))
		            this.databaseTo.LoadFromStream(snapshot);

            }
            catch(Exception e)
            {
			    OnError("Fel vid laddning av synkpunkt från resursfil", e);
			    throw;
            }		    
		}

        private string GrantViewServerStateToDbUserIfRequired(SqlConnection sqlConnection)
		{
            // The permission is checked and granted only when the major version is above 9. The
            // login is returned when it was granted here, so that the caller can take it back;
            // otherwise null.
            int major = PermissionElevator.GetSqlMajorVersion(sqlConnection);
            if (major > PermissionElevator.Sql2005MajorVersion)
		    {
                string login = GetUserName(sqlConnection);
                if (!this.PermissionElevator.DbUserHasPermissionToViewServerState(login, sqlConnection))
                {
                    this.PermissionElevator.GrantViewServerStateToDbUser(login);
                    return login;
                }
		    }
            return null;
		}

        /// <summary>
        /// Saves the database schema as a snapshotfil.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public void SaveSnapshotfile(string filename)
        {
            using (var connection = new SqlConnection(ConnectionSource.ConnectionString))
            {
                connection.Open();

                // Register gets the same default options as SynchronizeDatabase uses.
                SQLComparisonOptions = Options.Default;
                databaseFrom = new Database();
                string grantedLogin = null;
                try
                {
                    grantedLogin = GrantViewServerStateToDbUserIfRequired(connection);
                    // The format string has no placeholder, so the filename argument does not
                    // appear in this message.
                    OnInfo("Läser databasinformation...", filename);
                    databaseFrom.Register(
                        new ConnectionProperties(
                            ConnectionSource.DataSource,
                            ConnectionSource.InitialCatalog,
                            ConnectionSource.UserID,
                            ConnectionSource.Password),
                        SQLComparisonOptions);
                    OnInfo("Sparar databasavbildning till fil [{0}]", filename);
                    databaseFrom.SaveToDisk(filename);
                }
                finally
                {
                    // This runs even when registering or saving failed. A VIEW SERVER STATE
                    // permission that this call granted is denied again afterwards; one the login
                    // held before is kept.
                    databaseFrom.Dispose();
                    if (grantedLogin != null && this.PermissionElevator.DbUserHasPermissionToViewServerStateExplicit(grantedLogin, connection))
                    {
                        this.PermissionElevator.DenyViewServerStateToDbUser(grantedLogin);
                    }
                }
            }
        }

		/// <summary>
		/// Splits on dots into an owner part and a name part. One part yields only a name; any
		/// other count leaves both empty.
		/// </summary>
		private void SplitDifferenceNames(string differenceName, bool removeBrackets, out string columnOwner, out string columnDifferenceName)
		{
			columnOwner = string.Empty;
			columnDifferenceName = string.Empty;

			string[] separator = differenceName.Split(".".ToCharArray());

			switch (separator.Length)
			{
				case 1:
					columnDifferenceName = separator[0];
					break;
				case 2:
					columnOwner = separator[0];
					columnDifferenceName = separator[1];
					break;
			}

			if (removeBrackets)
			{
				columnOwner = columnOwner.Replace("[", "");
				columnOwner = columnOwner.Replace("]", "");

				columnDifferenceName = columnDifferenceName.Replace("[", "");
				columnDifferenceName = columnDifferenceName.Replace("]", "");
			}				
		}

        public bool TestShouldBeSynchronized(string differenceName, ObjectType differenceDatabaseObjectType)
        {
            return ShouldBeSynchronized(differenceName, differenceDatabaseObjectType);
        }

        /// <summary>
        /// Exkluderar objekt som skapats av leverantören utanför systemet då dessa ska behandlas som app-objekt.
        /// Exkluderar även app-objekt i appskaparens schema
        /// </summary>
        /// <param name="difference">Skillnaden som ska kollas huruvida den ska synkroniseras</param>
        /// <returns>Samarbetsstatusen på skillnaden</returns>
        private bool ShouldBeSynchronized(Difference difference)
        {
            return ShouldBeSynchronized(difference.Name, difference.DatabaseObjectType);
        }
        
        /// <summary>
        /// Exkluderar objekt som skapats av leverantören utanför systemet då dessa ska behandlas som app-objekt.
        /// </summary>
        /// <param name="differenceName">Skillnadens namn</param>
        /// <param name="differenceDatabaseObjectType">Skillnadens objekttyp</param>
        /// <returns>Samarbetsstatusen på skillnaden</returns>
        private bool ShouldBeSynchronized(string differenceName, ObjectType differenceDatabaseObjectType)
        {
            // Exclude objects outside the system created by the supplier
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;

            string differenceOwner;
            string stripedDifferenceName;
            
            // Brackets are stripped so the prefix tests below match "[dbo].[spkX]" as well as
            // "dbo.spkX". A name with more than one dot leaves both parts empty, and such a
            // difference then matches no name rule.
            SplitDifferenceNames(differenceName, true, out differenceOwner, out stripedDifferenceName);
            
            bool knownObjectsCreatedOutsideTheAppSchema =
                ((stripedDifferenceName.StartsWith("spk", comparison) && differenceDatabaseObjectType == ObjectType.StoredProcedure)
                 || (stripedDifferenceName.StartsWith("fnk", comparison) && differenceDatabaseObjectType == ObjectType.SqlTableValuedFunction));

            // Matches "_egen_" anywhere in the name, ignoring case, but only for stored procedures
            // and ObjectType.Function. Table-valued functions fall under the "fnk" rule instead.
            bool workObjectCreatedOutsideTheAppSchema = stripedDifferenceName.ToLower().Contains("_egen_") && 
              (differenceDatabaseObjectType == ObjectType.StoredProcedure ||
               differenceDatabaseObjectType == ObjectType.Function);

            // These objects count as excluded only under the ALWAR owner; the same names under
            // another owner are synchronized.
            bool workObjectCreatedOutsideTheNormalSchema = differenceOwner.ToUpper() == "ALWAR" &&
              (
              stripedDifferenceName.Equals("spiHamtaAktivAnv", comparison) ||
              stripedDifferenceName.StartsWith("VY_F", comparison) ||
              stripedDifferenceName.StartsWith("BA_FALTHIST", comparison) ||
              stripedDifferenceName.StartsWith("TMP_", comparison)
              );

            // Because && binds tighter than ||, the name check applies only to roles: every role
            // difference is excluded except one named "alwar", while extended properties and
            // full-text catalogs are excluded whatever their name.
            bool isExcludedObject = workObjectCreatedOutsideTheAppSchema ||
                                        workObjectCreatedOutsideTheNormalSchema ||
                                        knownObjectsCreatedOutsideTheAppSchema ||
                                        differenceDatabaseObjectType == ObjectType.ExtendedProperty ||
                                        differenceDatabaseObjectType == ObjectType.FullTextCatalog ||
                                        differenceDatabaseObjectType == ObjectType.Role &&
                                        !differenceName.Equals("alwar", comparison);

            // Only the third-party rules warn; objects skipped by the other rules are excluded
            // without a warning.
            if (knownObjectsCreatedOutsideTheAppSchema || workObjectCreatedOutsideTheAppSchema)
            {
                OnWarn("Objektet [" + differenceName + "] är skapat av en tredjepartsleverantör och kan behövas uppdateras för att det inte skall sluta fungera.");
            }
            
            // True means the difference stays selected and ends up in the change script.
            return !isExcludedObject;
        }

        private void CompareDatabases()
        {
            OnInfo("Jämför databaser...");
            
            var excludedIgnoredObjects = 0;

            // The live database is compared against the snapshot, so the script will change the
            // live database to match the snapshot.
            differences = this.databaseTo.CompareWith(databaseFrom, SQLComparisonOptions);

            var totalNumberOfDifferences = differences.Count;
            var differenceCounter = 0;

            foreach (Difference difference in differences)
            {
                // Exclude objects outside the system created by the supplier
                difference.Selected = ShouldBeSynchronized(difference);
                    
                if (!difference.Selected)
                {
                    OnDebug("Ignorerar skillnad [{0}]", difference.Name);
                    excludedIgnoredObjects++;
                }

                differenceCounter++;
                // A comparison with no differences never enters this loop, so the division is
                // never by zero.
                OnProgressUpdate(differenceCounter * 1.0f / totalNumberOfDifferences);
            }

            OnInfo("{0} objekt markerade för ändring {1} objekt exkluderade, {2} totalt.",
                   differences.Count - excludedIgnoredObjects,
                   excludedIgnoredObjects,
                   differences.Count);
        }

        private void BuildSyncronisationScript()
        {
            OnInfo("Bygger synkroniseringsscript...");

            work = new Work();
            work.Status += work_BuildStatus;
            work.BuildFromDifferences(differences, SQLComparisonOptions, true);
            executionBlock = work.ExecutionBlock;

            foreach (Message message in work.Warnings)
            {
                OnWarn("Synkroniseringsvarning ({0}) [{1}] {2}", message.WarningSeverity, message.DatabaseObject, message.Text);
            }

            work.Status -= work_BuildStatus;
            OnInfo("{0} varningar funna.", work.Warnings.Count);
        }

        private void RunSynchronizationScript()
        {
            OnInfo("Kör synkroniseringsskript...");

            // Execute resulting script 
            var executor = new BlockExecutor();
            executor.Status += executor_Status;
            executor.Status += work_BuildStatus;
            
            try
            {
                // Runs with the credentials from the connection string and the same server and
                // database that were registered.
                executor.ExecuteBlock(executionBlock, ConnectionSource.DataSource, ConnectionSource.InitialCatalog, false, ConnectionSource.UserID,
                                      ConnectionSource.Password);
                executor.Status -= executor_Status;
                executor.Status -= work_BuildStatus;
            }
            catch (Exception e)
            {
                executor.Status -= executor_Status;
                executor.Status -= work_BuildStatus;
                // LastCommandText identifies the statement that failed in the script.
                OnError("Fel vid körning av synkskript vid fråga: {0}{1}", e, Environment.NewLine, executor.LastCommandText);
                throw;
            }
        }

        private void CleanUpResources()
        {
            OnInfo("Rensar upp...");
            try
            {
                // Failures here are swallowed so that a completed synchronization is not reported
                // as failed.
                databaseFrom.Status -= work_Status;
                databaseTo.Status -= work_Status;
                databaseFrom.Dispose();
                databaseTo.Dispose();
                executionBlock.Dispose();
            }
            catch
            {
                // Do not fail since we were so close...
            }
        }

        /// <summary>
        /// Sets the elevation provider.
        /// </summary>
        /// <value>The elevation provider.</value>
        public PasswordProviderDelegate ElevationProvider
        {
            set
            {
                elevationProvider = value;
            }
        }

        private PermissionElevator PermissionElevator
        {
            get
            {
                if (permissionElevator == null)
                {
                    // Created lazily on first use, so ElevationProvider must be set before that.
                    const int numberOfTries = 3;
                    permissionElevator = new PermissionElevator(ConnectionSource.DataSource, numberOfTries, elevationProvider);
                }
                return permissionElevator;
            }
            set
            {
                permissionElevator = value;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public override string Name
        {
            get
            {
                return "SyncManager";
            }
        }

        private static string GetUserName(SqlConnection sqlConnection)
		{
			// SYSTEM_USER returns the login name, which is then used for the permission checks.
			using (var getUserCommand = new SqlCommand("select SYSTEM_USER", sqlConnection))
			{
				return getUserCommand.ExecuteScalar().ToString();
			}
		}

    }

    public delegate bool ExceptionHandlerDelegate(Exception exception);

    #region Nested Types

    /// <summary>
    /// Represents a synchronization point
    /// </summary>
    public class SyncPoint : IComparable
    {
        private string m_filename;
        private Version m_version;
        /// <summary>
        /// Creates a new instance of the SyncPoint class.
        /// </summary>
        public SyncPoint()
        {
        }
        /// <summary>
        /// Creates a new instance of the SyncPoint class.
        /// </summary>
        public SyncPoint(string Filename, Version Version)
        {
            m_filename = Filename;
            m_version = Version;
        }
        /// <summary>
        /// Gets or sets the filename of the snapshotfile used for this SyncPoint.
        /// </summary>
        /// <value>The filename.</value>
        public string Filename
        {
            get { return m_filename; }
            set { m_filename = value; }
        }
        /// <summary>
        /// Gets or sets the version of this synchpoint ((xxxx.xx.xx))
        /// </summary>
        /// <value>The version.</value>
        public Version Version
        {
            get { return m_version; }
            set { m_version = value; }
        }
        #region IComparable Members
        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>
        /// A 32-bit signed integer that indicates the relative order of the objects being compared.
        /// The return value has these meanings:
        /// Value Meaning Less Than Zero This instance is less than obj.Zero This instance is equal to obj.Greater Than Zero This instance is greater than obj.
        /// </returns>
        public int CompareTo(object obj)
        {
            // Comparing with null or with another type throws instead of returning an order.
            if (!(obj is SyncPoint))
            {
                throw new InvalidOperationException("Fel typ vid jämförelse av SyncPoint");
            }
            // Ordering follows System.Version. A SyncPoint with a null Version throws here.
            return Version.CompareTo(((SyncPoint)obj).Version);
        }
        #endregion
    }
    public delegate PasswordResponse PasswordProviderDelegate();
    #endregion
}
