/*
 * Tests KNmLiIPS against the AppServer host over a real net.tcp channel on loopback, with a fresh
 * host and client for each test built by Session. Each test calls the facade as the COM host does
 * and checks how the values come back: DBNull.Value where the server answers null, scalars and
 * DBNull reaching the server as arrays, and server faults surfacing as COMException.
 * Session.Restart closes the host under an open client, and the reconnection tests use it to check
 * that the session is rebuilt and the login replayed. The AppServer's SQLite database is static,
 * so it outlives a restart and is shared by every test in the process; that is why each test
 * creates a table with its own name.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmLiIPSBD;
using Xunit;

namespace KNmLiIPSBD.Tests
{
    /// <summary>The stand-in on a free loopback port and a KNmLiIPS connected to it, as the COM host uses it.</summary>
    public sealed class Session : IDisposable
    {
        public const string User = "ana";
        public const string Password = "clave";
        /// <summary>
        /// A port picked once per Session; Restart reopens the host on this same port, so the
        /// client's stored address still reaches it.
        /// </summary>
        public readonly string Port = FreePort().ToString();
        public readonly KNmLiIPS Server = new KNmLiIPS();
        /// <summary>
        /// Not readonly, because Restart swaps in a new host.
        /// </summary>
        public ServiceHost Host;

        public Session(bool login = true)
        {
            // The host must be listening before the client is pointed at it and logs in.
            Host = AppServer.Program.Start(int.Parse(Port), User, Password);
            Server.Set_Appserver("localhost", Port);
            string error;
            if (login)
                Assert.Equal(0, Login(Password, out error));
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read back and released
            // for the host to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public int Login(string password, out string error)
        {
            object data;
            return Server.ProgramLogin(new object[] { User, password }, out data, out error);
        }

        /// <summary>Creates a table of the test's own with the rows (1, Ana), (2, Luis), (3, Eva).</summary>
        public string Table(string name)
        {
            // The CREATE has no IF NOT EXISTS, so a name used twice in one process fails here,
            // since the database is shared.
            Sql("CREATE TABLE " + name + " (id INTEGER PRIMARY KEY, nombre TEXT)");
            Sql("INSERT INTO " + name + " VALUES (1, 'Ana'), (2, 'Luis'), (3, 'Eva')");
            return name;
        }

        public object[] Sql(params object[] statement)
        {
            object rows;
            string error;
            // Asserts return code 0; the result is either the query's rows or, for other
            // statements, a single affected-row count.
            Assert.Equal(0, Server.EjecutarSQL(statement, out rows, out error));
            return (object[])rows;
        }

        /// <summary>Closes the host, dropping the client's session, and opens a new one on the same port.</summary>
        public void Restart(string password)
        {
            // Closing the host drops the client's session, and the next call exercises
            // reconnection; the new password decides whether the replayed login is accepted.
            Host.Close();
            Host = AppServer.Program.Start(int.Parse(Port), User, password);
        }

        public void Dispose()
        {
            // The client is disposed before its host closes.
            Server.Dispose();
            Host.Close();
        }
    }

    public class KNmLiIPSTests
    {
        private static object Records(KNmLiIPS server, string provider, string commandText, ref object parameters)
        {
            int count;
            object ownerData = null;
            // A count of -1 means no row limit on the AppServer host, so the helper reads every
            // matching row.
            return server.AS_GetRecords(provider, -1, out count, 0, commandText, ref parameters, ref ownerData);
        }

        [Fact]
        public void SetAppserver_ConnectsToTheServer()
        {
            using (Session session = new Session(login: false))
            {
                object data;
                string error;
                Assert.Equal(0, session.Server.ProgramLogin(new object[] { Session.User, Session.Password }, out data, out error));
                // On success the AppServer answers with an array holding only the user name.
                Assert.Equal(new object[] { Session.User }, data);
            }
        }

        [Fact]
        public void ProgramLogin_ReturnsTheRefusalOrTheConnectionFailure()
        {
            using (Session session = new Session(login: false))
            {
                string error;
                // A wrong password is reported through the return code 1 and the error text, not
                // by an exception.
                Assert.Equal(1, session.Login("otra", out error));
                Assert.NotEmpty(error);

                session.Host.Close();
                // With the host closed, the connection failure is also expected as return code 1
                // with a message, rather than a thrown exception.
                Assert.Equal(1, session.Login(Session.Password, out error));
                Assert.NotEmpty(error);
            }
        }

        [Fact]
        public void AS_GetRecords_ReadsTheProvidersRows()
        {
            using (Session session = new Session())
            {
                int count;
                object parameters = DBNull.Value, ownerData = null;
                object rows = session.Server.AS_GetRecords(session.Table("registros"), 2, out count, 0, null, ref parameters, ref ownerData);
                // The ids come back as long, because SQLite INTEGER columns are read as Int64;
                // with a count of 2, only the first two rows remain.
                Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } }, rows);
                Assert.Equal(2, count);
                // The ref parameters, passed in as DBNull.Value, are expected back as an empty
                // string.
                Assert.Equal("", parameters);
            }
        }

        [Fact]
        public void ScalarAndDBNullInputs_ReachTheServerInTheFacadesForm()
        {
            using (Session session = new Session())
            {
                string table = session.Table("escalares");
                object parameters = 2;
                // A scalar 2 is expected to be bound as the single positional parameter, giving
                // only the row (2, Luis).
                Assert.Equal(new object[] { new object[] { 2L, "Luis" } }, Records(session.Server, table, "SELECT * FROM escalares WHERE id = ?", ref parameters));
                Assert.Equal("", parameters);

                parameters = new object[] { 1, "Eva" };
                // Binding id = 1 OR nombre = 'Eva' matches Ana and Eva, which gives 2 rows.
                Assert.Equal(2, ((object[])Records(session.Server, table, "SELECT * FROM escalares WHERE id = ? OR nombre = ?", ref parameters)).Length);

                // DBNull.Value as Data must yield no rows at all, not a fault.
                Assert.Empty((object[])session.Server.AS_DataRequest(table, DBNull.Value));

                object output;
                Assert.Equal(1, session.Server.Generic(DBNull.Value, out output));
                // The return of 1 and the trailing "" show that DBNull arrived as a one-element
                // array holding "". The null in second place is the company, which AsignaEmpresa
                // has not set in this session.
                Assert.Equal(new object[] { Session.User, null, "" }, output);
            }
        }

        [Fact]
        public void AS_ApplyUpdates_StoresTheDeltaAndReturnsDBNullWithoutErrors()
        {
            using (Session session = new Session())
            {
                string table = session.Table("cambios");
                int errors;
                object ownerData = null;
                object delta = new object[] { new object[] { 2, "Luisa" }, new object[] { 4, "Juan" } };
                // The AppServer returns null when no row failed; the test expects exactly
                // DBNull.Value instead.
                Assert.Same(DBNull.Value, session.Server.AS_ApplyUpdates(table, delta, 0, out errors, ref ownerData));
                Assert.Equal(0, errors);
                // INSERT OR REPLACE overwrites id 2 and adds id 4.
                Assert.Equal(new object[] { new object[] { "Luisa" }, new object[] { "Juan" } }, session.Sql("SELECT nombre FROM cambios WHERE id IN (?, ?) ORDER BY id", 2, 4));

                // A one-value row for a two-column table makes SQLite reject the INSERT. The
                // AppServer catches that and counts it, so the result is one error and one
                // message.
                object failed = session.Server.AS_ApplyUpdates(table, new object[] { new object[] { 5 } }, 0, out errors, ref ownerData);
                Assert.Equal(1, errors);
                Assert.Single((object[])failed);

                // Under Mono a dropped session reaches the client as a timeout, which is not sent again.
                session.Restart(Session.Password);
                Assert.Contains("TimeoutException", Assert.Throws<COMException>(() => session.Server.AS_ApplyUpdates(table, delta, 0, out errors, ref ownerData)).Message);
            }
        }

        [Fact]
        public void AS_DataRequest_ReturnsTheRequestedRows()
        {
            using (Session session = new Session())
            {
                object rows = session.Server.AS_DataRequest(session.Table("pedidos"), new object[] { 1, 3 });
                Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 3L, "Eva" } }, rows);
            }
        }

        [Fact]
        public void AS_GetProviderNames_ListsTheTables()
        {
            using (Session session = new Session())
            {
                session.Table("proveedores");
                // The names are comma-joined and include tables from other tests sharing the
                // database, so only membership is checked.
                Assert.Contains("proveedores", ((string)session.Server.AS_GetProviderNames()).Split(','));
            }
        }

        [Fact]
        public void AS_GetParams_ReturnsTheProvidersColumns()
        {
            using (Session session = new Session())
            {
                object ownerData = null;
                // The column names come from a LIMIT 0 query on the table.
                Assert.Equal(new object[] { "id", "nombre" }, session.Server.AS_GetParams(session.Table("parametros"), ref ownerData));
            }
        }

        [Fact]
        public void AS_RowRequest_ReturnsTheRow()
        {
            using (Session session = new Session())
            {
                object ownerData = null;
                // A scalar row key is expected to be sent as one value and matched against the
                // first column, id.
                Assert.Equal(new object[] { 2L, "Luis" }, session.Server.AS_RowRequest(session.Table("filas"), 2, 0, ref ownerData));
            }
        }

        [Fact]
        public void AS_Execute_RunsTheCommand()
        {
            using (Session session = new Session())
            {
                string table = session.Table("ejecutar");
                object parameters = new object[] { "Ana María", 1 }, ownerData = null;
                session.Server.AS_Execute(table, "UPDATE ejecutar SET nombre = ? WHERE id = ?", ref parameters, ref ownerData);
                // On return, the ref parameters hold the affected-row count: one row updated.
                Assert.Equal(1, parameters);
                Assert.Equal(new object[] { new object[] { "Ana María" } }, session.Sql("SELECT nombre FROM ejecutar WHERE id = 1"));
            }
        }

        [Fact]
        public void Generic_SendsTheDataAndReturnsTheAnswer()
        {
            using (Session session = new Session())
            {
                object output;
                Assert.Equal(2, session.Server.Generic(new object[] { "a", 7 }, out output));
                // The AppServer prefixes the answer with the session's user and company (still
                // null here) and returns the input's length, 2.
                Assert.Equal(new object[] { Session.User, null, "a", 7 }, output);
            }
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServersTime()
        {
            using (Session session = new Session())
            {
                // Client and host share a machine, so a one-minute window absorbs only the call's
                // delay.
                Assert.InRange(session.Server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void ActualizarSalidas_ReachesTheServer()
        {
            using (Session session = new Session())
            {
                // Passes as long as the call raises no exception; there is no result to check.
                session.Server.ActualizarSalidas("NM001");
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsEachProgramsPath()
        {
            using (Session session = new Session())
            {
                object paths;
                session.Server.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "/e", "A", Session.User, out paths);
                // The AppServer builds each path as code + ".exe " + the parameter string.
                Assert.Equal(new object[] { "NM001.exe /e", "NM002.exe /e" }, paths);
            }
        }

        [Fact]
        public void GenerarRMT_ReturnsTheServersCount()
        {
            using (Session session = new Session())
            {
                // The AppServer answers with the number of input values, 3.
                Assert.Equal(3, session.Server.GenerarRMT(new object[] { "2026", "12", "01" }));
            }
        }

        [Fact]
        public void AsignaEmpresa_SetsTheSessionsCompany()
        {
            using (Session session = new Session())
            {
                session.Server.AsignaEmpresa(new object[] { "EMP01" });
                object output;
                session.Server.Generic(new object[0], out output);
                // The company persists in the per-session service instance, so the later Generic
                // call in the same session sees EMP01.
                Assert.Equal(new object[] { Session.User, "EMP01" }, output);
            }
        }

        [Fact]
        public void EjecutarSQL_RunsTheStatementOrReturnsItsError()
        {
            using (Session session = new Session())
            {
                session.Table("sentencias");
                // Deleting ids 2 and 3 is a non-query, so the result is the affected count { 2 };
                // COUNT(*) then leaves 1L.
                Assert.Equal(new object[] { 2 }, session.Sql("DELETE FROM sentencias WHERE id > ?", 1));
                Assert.Equal(new object[] { new object[] { 1L } }, session.Sql("SELECT COUNT(*) FROM sentencias"));

                object rows;
                string error;
                Assert.Equal(1, session.Server.EjecutarSQL(new object[] { "SELEC 1" }, out rows, out error));
                // The syntax error is caught on the server and returned as code 1 with SQLite's
                // message, not as a fault.
                Assert.Contains("syntax error", error);

                // Under Mono a dropped session reaches the client as a timeout, which is not sent again.
                session.Restart(Session.Password);
                Assert.Contains("TimeoutException", Assert.Throws<COMException>(() => session.Server.EjecutarSQL(new object[] { "DELETE FROM sentencias" }, out rows, out error)).Message);
            }
        }

        [Fact]
        public void FaultException_BecomesACOMExceptionWithItsMessage()
        {
            using (Session session = new Session(login: false))
            {
                // Before login the AppServer faults every call, and the fault's text naming
                // ProgramLogin is expected in the COMException.
                Assert.Contains("ProgramLogin", Assert.Throws<COMException>(() => session.Server.BuscarFechaServidor()).Message);

                string error;
                // The login result is not checked; the next assertion depends only on the session
                // being logged in.
                session.Login(Session.Password, out error);
                object parameters = DBNull.Value;
                // The missing table raises an uncaught SqliteException on the server, which
                // travels as a fault because the host includes exception details.
                Assert.Contains("no such table", Assert.Throws<COMException>(() => Records(session.Server, "nada", null, ref parameters)).Message);
            }
        }

        [Fact]
        public void DroppedConnection_IsRebuiltWithTheLoginReplayed()
        {
            using (Session session = new Session())
            {
                string table = session.Table("reconexion");
                session.Restart(Session.Password);
                object parameters = DBNull.Value;
                // All 3 rows are still there after the restart, because the static database
                // outlives the host. A read after a drop is expected to reconnect and replay the
                // login.
                Assert.Equal(3, ((object[])Records(session.Server, table, null, ref parameters)).Length);
            }
        }

        [Fact]
        public void DroppedConnection_RefusedReplayRaisesTheReason()
        {
            using (Session session = new Session())
            {
                session.Restart("otra");
                object parameters = DBNull.Value;
                COMException e = Assert.Throws<COMException>(() => Records(session.Server, "nada", null, ref parameters));
                // The replayed login still uses the old password, which the new host rejects; its
                // exact refusal text becomes the exception message.
                Assert.Equal("Usuario o clave no válidos", e.Message);
            }
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            using (Session session = new Session())
            {
                session.Server.Dispose();
                // Session.Dispose disposes the client again at the end of the using block, so a
                // second Dispose must not throw.
                Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => session.Server.BuscarFechaServidor()).Message);
            }
        }
    }
}
