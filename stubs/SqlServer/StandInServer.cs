// SQL Server stand-in: a small working replacement for SQL Server (which can't be had here) that
// System.Data.SqlClient talks TDS to on 127.0.0.1. It keeps, in memory, the logins of its settings,
// each login's VIEW SERVER STATE state and the objects created in each database, and answers the
// statements that the plug-in and the comparison engine's stand-in send, computed from that state;
// anything else gets an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class LoginSettings
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public bool Sysadmin { get; set; }
    }

    public class ServerSettings
    {
        /// <summary>
        /// The port on 127.0.0.1; 0 takes a free one.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The text of @@VERSION, such as "SQL Server 2019 (RTM) - 15.0.2000.5 (X64)".
        /// </summary>
        public string Version { get; set; }

        public List<LoginSettings> Logins { get; set; }
    }

    public class StandInServer : IDisposable
    {
        private const string VersionQuery = "select @@VERSION";
        private const string AdminQuery = "select IS_SRVROLEMEMBER('sysadmin') AS ISADMIN";
        private const string UserQuery = "select SYSTEM_USER";
        private const string PermissionQuery = "select p.* from sys.sql_logins l inner join sys.server_permissions p on l.principal_id = p.grantee_principal_id where l.name = @user and p.permission_name = 'VIEW SERVER STATE' and p.state_desc = 'GRANT'";
        private const string CatalogQuery = "select o.type_desc, schema_name(o.schema_id), o.name, object_definition(o.object_id) from sys.objects o where o.is_ms_shipped = 0";
        private static readonly Regex PermissionStatement = new Regex(@"^(GRANT|DENY) VIEW SERVER STATE TO \[((?:[^\]]|\]\])*)\]$", RegexOptions.IgnoreCase);
        private static readonly Regex ObjectStatement = new Regex(@"^(?<verb>CREATE|DROP) (?<kind>TABLE|VIEW|PROCEDURE|PROC|FUNCTION|TRIGGER) (?:(?:\[(?<owner>[^\]]+)\]|(?<owner>\w+))\.)?(?:\[(?<name>[^\]]+)\]|(?<name>\w+))", RegexOptions.IgnoreCase);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly ServerSettings m_Settings;
        private readonly object m_Gate = new object();
        private readonly Dictionary<string, string> m_ViewServerState = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<StoredObject>> m_Databases = new Dictionary<string, List<StoredObject>>(StringComparer.OrdinalIgnoreCase);
        private TcpListener m_Listener;

        private class StoredObject
        {
            public string Kind;
            public string TypeDescription;
            public string Owner;
            public string Name;
            public string Definition;
        }

        private class Session
        {
            public LoginSettings Login;
            public string Database;
            public int PacketSize = 4096;
        }

        public StandInServer(ServerSettings settings)
        {
            m_Settings = settings;
        }

        /// <summary>
        /// Starts listening and answering; returns the port.
        /// </summary>
        public int Start()
        {
            m_Listener = new TcpListener(IPAddress.Loopback, m_Settings.Port);
            m_Listener.Start();
            var accepting = new Thread(Accept);
            accepting.IsBackground = true;
            accepting.Start();
            return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    var serving = new Thread(() => Serve(client));
                    serving.IsBackground = true;
                    serving.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            var session = new Session();
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new TokenWriter();
                        bool loggedIn = true;
                        switch (type)
                        {
                            case 0x12:
                                reply.PreLogin();
                                break;
                            case 0x10:
                                loggedIn = Login(message, session, reply);
                                break;
                            case 0x01:
                                int headers = BitConverter.ToInt32(message, 0);
                                Execute(session, Encoding.Unicode.GetString(message, headers, message.Length - headers), null, reply, 0xFD);
                                break;
                            case 0x03:
                                Rpc(session, message, reply);
                                break;
                            case 0x06:
                                reply.Done(0xFD, 0x20, 0, 0);
                                break;
                            default:
                                reply.Error(50000, 16, "The SQL Server stand-in does not take TDS messages of type " + type + ".");
                                reply.Done(0xFD, 0, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray(), session.PacketSize);
                        if (!loggedIn)
                        {
                            return;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                message.Write(ReadExactly(stream, ((header[2] << 8) | header[3]) - 8));
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] payload, int packetSize)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        /// <summary>
        /// LOGIN7: the user name, the password (each byte XORed with 0xA5 and its nibbles swapped
        /// by the client) and the database.
        /// </summary>
        private bool Login(byte[] message, Session session, TokenWriter reply)
        {
            string user = LoginText(message, 40);
            int passwordOffset = BitConverter.ToUInt16(message, 44);
            var password = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = message[passwordOffset + i] ^ 0xA5;
                password[i] = (byte)((b << 4) | (b >> 4));
            }
            session.Login = m_Settings.Logins.Find(l => string.Equals(l.Name, user, StringComparison.OrdinalIgnoreCase)
                && l.Password == Encoding.Unicode.GetString(password));
            if (session.Login == null)
            {
                reply.Error(18456, 14, "Login failed for user '" + user + "'.");
                reply.Done(0xFD, 0, 0, 0);
                return false;
            }
            string database = LoginText(message, 68);
            // This stub takes master when no database is given and accepts any name without
            // checking it. SQL Server instead uses the login's default database and fails the
            // login when the named database does not exist.
            session.Database = database.Length == 0 ? "master" : database;
            session.PacketSize = BitConverter.ToInt32(message, 8);
            Match version = Regex.Match(m_Settings.Version, @"(\d+)\.(\d+)\.(\d+)");
            reply.LoginAck(session.Database, session.PacketSize, Collation,
                byte.Parse(version.Groups[1].Value), byte.Parse(version.Groups[2].Value), ushort.Parse(version.Groups[3].Value));
            Console.WriteLine("{0} logged in to {1}", session.Login.Name, session.Database);
            return true;
        }

        private static string LoginText(byte[] message, int at)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
        }

        /// <summary>
        /// An RPC of sp_executesql (proc id 10): @stmt, @params, then each named NVARCHAR parameter.
        /// </summary>
        private void Rpc(Session session, byte[] message, TokenWriter reply)
        {
            int at = BitConverter.ToInt32(message, 0);
            bool executeSql = BitConverter.ToUInt16(message, at) == 0xFFFF && BitConverter.ToUInt16(message, at + 2) == 10;
            at += 6;
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string statement = null;
            while (executeSql && at < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                at += 1 + message[at] * 2 + 1;
                if (message[at] != 0xE7)
                {
                    executeSql = false;
                    break;
                }
                int length = BitConverter.ToUInt16(message, at + 8);
                string value = length == 0xFFFF ? null : Encoding.Unicode.GetString(message, at + 10, length);
                at += 10 + (length == 0xFFFF ? 0 : length);
                if (statement == null)
                {
                    statement = value;
                }
                else
                {
                    parameters[name] = value;
                }
            }
            if (executeSql)
            {
                Execute(session, statement, parameters, reply, 0xFF);
            }
            else
            {
                reply.Error(50000, 16, "The SQL Server stand-in takes only sp_executesql with NVARCHAR parameters.");
            }
            reply.ReturnStatus(0);
            reply.Done(0xFE, 0, 0, 0);
        }

        private void Execute(Session session, string text, Dictionary<string, string> parameters, TokenWriter reply, byte doneToken)
        {
            // Statements are recognised only by comparing their whole text, with whitespace
            // collapsed and case ignored, against the known queries or the two patterns below. SQL
            // Server parses any T-SQL, so a query with the same meaning but other wording, an
            // extra clause or a second statement in the batch gets error 50000 here.
            string statement = Regex.Replace(text.Trim(), @"\s+", " ");
            Console.WriteLine("{0}: {1}", session.Login.Name, statement);
            lock (m_Gate)
            {
                List<StoredObject> objects;
                if (!m_Databases.TryGetValue(session.Database, out objects))
                {
                    objects = new List<StoredObject>();
                    m_Databases.Add(session.Database, objects);
                }
                Match match;
                if (Is(statement, VersionQuery))
                {
                    reply.Rows(doneToken, new[] { "" }, new List<string[]> { new[] { m_Settings.Version } });
                }
                else if (Is(statement, AdminQuery))
                {
                    // Every column in this stub is NVARCHAR, so ISADMIN comes back as the text "1"
                    // or "0"; SQL Server's IS_SRVROLEMEMBER returns an int.
                    reply.Rows(doneToken, new[] { "ISADMIN" }, new List<string[]> { new[] { session.Login.Sysadmin ? "1" : "0" } });
                }
                else if (Is(statement, UserQuery))
                {
                    reply.Rows(doneToken, new[] { "" }, new List<string[]> { new[] { session.Login.Name } });
                }
                else if (Is(statement, PermissionQuery) && parameters != null && parameters.ContainsKey("@user"))
                {
                    string state;
                    var rows = new List<string[]>();
                    if (m_ViewServerState.TryGetValue(parameters["@user"] ?? "", out state) && state == "GRANT")
                    {
                        rows.Add(new[] { "VIEW SERVER STATE", state });
                    }
                    // This stub answers from its in-memory state with only two columns; SQL
                    // Server's p.* returns every column of sys.server_permissions.
                    reply.Rows(doneToken, new[] { "permission_name", "state_desc" }, rows);
                }
                else if (Is(statement, CatalogQuery))
                {
                    reply.Rows(doneToken, new[] { "type_desc", "schema_name", "name", "definition" },
                        objects.ConvertAll(o => new[] { o.TypeDescription, o.Owner.Length == 0 ? null : o.Owner, o.Name, o.Definition }));
                }
                else if ((match = PermissionStatement.Match(statement)).Success)
                {
                    string login = match.Groups[2].Value.Replace("]]", "]");
                    // Here only the Sysadmin flag of the settings decides who may grant or deny,
                    // and the statement is accepted whatever Version says. SQL Server also lets
                    // holders of CONTROL SERVER grant, and SQL Server 2000 (version 8) has no VIEW
                    // SERVER STATE permission at all.
                    if (!session.Login.Sysadmin)
                    {
                        reply.Error(4613, 16, "Grantor does not have GRANT permission.");
                    }
                    else if (!m_Settings.Logins.Exists(l => string.Equals(l.Name, login, StringComparison.OrdinalIgnoreCase)))
                    {
                        reply.Error(15151, 16, "Cannot find the login '" + login + "', because it does not exist or you do not have permission.");
                    }
                    else
                    {
                        m_ViewServerState[login] = match.Groups[1].Value.ToUpperInvariant();
                    }
                    reply.Done(doneToken, 0, 0, 0);
                }
                else if ((match = ObjectStatement.Match(statement)).Success)
                {
                    ChangeObjects(objects, match, text.Trim(), reply);
                    reply.Done(doneToken, 0, 0, 0);
                }
                else
                {
                    reply.Error(50000, 16, "The SQL Server stand-in does not answer this statement.");
                    reply.Done(doneToken, 0, 0, 0);
                }
            }
        }

        private static bool Is(string statement, string known)
        {
            return string.Equals(statement, Regex.Replace(known, @"\s+", " "), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// CREATE keeps the whole batch as the object's definition; DROP removes the object.
        /// </summary>
        private static void ChangeObjects(List<StoredObject> objects, Match match, string definition, TokenWriter reply)
        {
            string kind = match.Groups["kind"].Value.ToUpperInvariant();
            kind = kind == "PROC" ? "PROCEDURE" : kind;
            string name = match.Groups["name"].Value;
            // A trigger named without an owner gets an empty owner, which the catalog query
            // returns as a null schema; in SQL Server a DML trigger takes the schema of its table.
            string owner = match.Groups["owner"].Success ? match.Groups["owner"].Value : kind == "TRIGGER" ? "" : "dbo";
            // The duplicate check also matches on kind, so a table and a view with the same owner
            // and name can both be created here. SQL Server keeps such names unique within a
            // schema across these kinds and fails with 2714.
            StoredObject existing = objects.Find(o => o.Kind == kind
                && string.Equals(o.Owner, owner, StringComparison.OrdinalIgnoreCase)
                && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match.Groups["verb"].Value.ToUpperInvariant() == "DROP")
            {
                if (existing == null)
                {
                    reply.Error(3701, 11, "Cannot drop the " + kind.ToLowerInvariant() + " '" + name + "', because it does not exist or you do not have permission.");
                }
                objects.Remove(existing);
                return;
            }
            if (existing != null)
            {
                reply.Error(2714, 16, "There is already an object named '" + name + "' in the database.");
                return;
            }
            string typeDescription;
            switch (kind)
            {
                case "TABLE":
                    typeDescription = "USER_TABLE";
                    break;
                case "PROCEDURE":
                    typeDescription = "SQL_STORED_PROCEDURE";
                    break;
                case "FUNCTION":
                    typeDescription = Regex.IsMatch(definition, @"\bRETURNS\s+(@\w+\s+)?TABLE\b", RegexOptions.IgnoreCase)
                        ? "SQL_TABLE_VALUED_FUNCTION" : "SQL_SCALAR_FUNCTION";
                    break;
                case "TRIGGER":
                    typeDescription = "SQL_TRIGGER";
                    break;
                default:
                    typeDescription = kind;
                    break;
            }
            // The batch text is kept as the definition of tables too, so the catalog query returns
            // it for them; SQL Server's OBJECT_DEFINITION gives NULL for a table.
            objects.Add(new StoredObject { Kind = kind, TypeDescription = typeDescription, Owner = owner, Name = name, Definition = definition });
        }

        /// <summary>
        /// Writes the tokens of one answer.
        /// </summary>
        private class TokenWriter
        {
            private readonly MemoryStream m_Buffer = new MemoryStream();
            private readonly BinaryWriter m_Writer;
            private bool m_Failed;

            public TokenWriter()
            {
                m_Writer = new BinaryWriter(m_Buffer, Encoding.Unicode);
            }

            public byte[] ToArray()
            {
                return m_Buffer.ToArray();
            }

            /// <summary>
            /// The PRELOGIN answer: version, ENCRYPTION = 2 (not supported, so no TLS follows),
            /// instance OK, no thread id, no MARS.
            /// </summary>
            public void PreLogin()
            {
                byte[] options = { 0x00, 6, 0x01, 1, 0x02, 1, 0x03, 0, 0x04, 1 };
                int offset = options.Length / 2 * 5 + 1;
                for (int i = 0; i < options.Length; i += 2)
                {
                    m_Writer.Write(new byte[] { options[i], (byte)(offset >> 8), (byte)offset, 0, options[i + 1] });
                    offset += options[i + 1];
                }
                m_Writer.Write((byte)0xFF);
                m_Writer.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
            }

            /// <summary>
            /// The answer to a good login: the database, the collation (needed by SqlClient before
            /// it sends parameters), the packet size, LOGINACK for TDS 7.4 and DONE.
            /// </summary>
            public void LoginAck(string database, int packetSize, byte[] collation, byte major, byte minor, ushort build)
            {
                Token(0xE3, w => { w.Write((byte)1); BVarChar(w, database); BVarChar(w, "master"); });
                Token(0xE3, w => { w.Write((byte)7); w.Write((byte)collation.Length); w.Write(collation); w.Write((byte)0); });
                Token(0xE3, w => { w.Write((byte)4); BVarChar(w, packetSize.ToString()); BVarChar(w, packetSize.ToString()); });
                Token(0xAD, w =>
                {
                    w.Write((byte)1);
                    w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    BVarChar(w, "SQL Server stand-in");
                    w.Write(new byte[] { major, minor, (byte)(build >> 8), (byte)build });
                });
                Done(0xFD, 0, 0, 0);
            }

            public void Error(int number, byte severity, string text)
            {
                m_Failed = true;
                Token(0xAA, w =>
                {
                    w.Write(number);
                    w.Write((byte)1);
                    w.Write(severity);
                    w.Write((ushort)text.Length);
                    w.Write(Encoding.Unicode.GetBytes(text));
                    BVarChar(w, "STANDIN");
                    BVarChar(w, "");
                    w.Write(1);
                });
            }

            /// <summary>
            /// A result of NVARCHAR columns and its DONE with the row count.
            /// </summary>
            public void Rows(byte doneToken, string[] columns, List<string[]> rows)
            {
                m_Writer.Write((byte)0x81);
                m_Writer.Write((ushort)columns.Length);
                foreach (string column in columns)
                {
                    m_Writer.Write(0);
                    m_Writer.Write((ushort)0x0001);
                    m_Writer.Write((byte)0xE7);
                    m_Writer.Write((ushort)8000);
                    m_Writer.Write(Collation);
                    BVarChar(m_Writer, column);
                }
                foreach (string[] row in rows)
                {
                    m_Writer.Write((byte)0xD1);
                    foreach (string value in row)
                    {
                        byte[] bytes = value == null ? null : Encoding.Unicode.GetBytes(value);
                        m_Writer.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                        m_Writer.Write(bytes ?? new byte[0]);
                    }
                }
                Done(doneToken, 0x10, 0xC1, rows.Count);
            }

            public void ReturnStatus(int status)
            {
                m_Writer.Write((byte)0x79);
                m_Writer.Write(status);
            }

            /// <summary>
            /// DONE, DONEINPROC or DONEPROC; the error flag is set once an error was written.
            /// </summary>
            public void Done(byte token, ushort status, ushort command, long count)
            {
                m_Writer.Write(token);
                m_Writer.Write((ushort)(status | (m_Failed ? 0x02 : 0)));
                m_Writer.Write(command);
                m_Writer.Write(count);
            }

            private void Token(byte token, Action<BinaryWriter> body)
            {
                var buffer = new MemoryStream();
                body(new BinaryWriter(buffer, Encoding.Unicode));
                m_Writer.Write(token);
                m_Writer.Write((ushort)buffer.Length);
                m_Writer.Write(buffer.ToArray());
            }

            private static void BVarChar(BinaryWriter writer, string text)
            {
                writer.Write((byte)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }
        }
    }
}
