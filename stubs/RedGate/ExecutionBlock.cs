// Part of the comparison engine's plain stand-in (the engine itself is not to be had here):
// a script is a list of statements, run in order over System.Data.SqlClient.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using RedGate.Shared.Utils;

namespace RedGate.Shared.SQL.ExecutionBlock
{
    /// <summary>
    /// The statements of a synchronization script, in the order they run.
    /// </summary>
    public class ExecutionBlock : IDisposable
    {
        private List<string> m_Statements = new List<string>();

        public List<string> Statements
        {
            get { return m_Statements; }
        }

        public void Dispose()
        {
            m_Statements.Clear();
        }
    }

    /// <summary>
    /// Runs an execution block against a database.
    /// </summary>
    public class BlockExecutor
    {
        private string m_LastCommandText;

        public event StatusEventHandler Status;

        /// <summary>
        /// The statement that ran last, or the one that failed.
        /// </summary>
        public string LastCommandText
        {
            get { return m_LastCommandText; }
        }

        /// <summary>
        /// Runs the statements in order and stops with the first failure, which is thrown.
        /// </summary>
        public void ExecuteBlock(ExecutionBlock block, string server, string database, bool integratedSecurity, string user, string password)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.InitialCatalog = database;
            builder.IntegratedSecurity = integratedSecurity;
            if (!integratedSecurity)
            {
                builder.UserID = user;
                builder.Password = password;
            }
            using (var connection = new SqlConnection(builder.ConnectionString))
            {
                connection.Open();
                int done = 0;
                foreach (string statement in block.Statements)
                {
                    m_LastCommandText = statement;
                    using (var command = new SqlCommand(statement, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    done++;
                    RaiseStatus(string.Format("Executed statement {0} of {1}", done, block.Statements.Count), done * 100 / block.Statements.Count);
                }
            }
        }

        private void RaiseStatus(string message, int percentage)
        {
            if (Status != null)
            {
                Status(this, new StatusEventArgs(message, percentage));
            }
        }
    }
}
