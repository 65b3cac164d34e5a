// Stand-in for the application server's IKNmLiIPSWCF service: one instance a session, answering
// from one in-memory SQLite database shared by the whole process, where a provider is a table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmLiIPSBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppService : IKNmLiIPSWCF
    {
        private static readonly SqliteConnection database = OpenDatabase();
        private string user;
        private object company;

        private static SqliteConnection OpenDatabase()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            return connection;
        }

        /// <summary>Runs sql with args as positional parameters: a query's rows, or null for any other statement.</summary>
        private static List<object[]> Run(string sql, IEnumerable<object> args, out int affected, List<string> columns = null)
        {
            lock (database)
            using (SqliteCommand command = new SqliteCommand(sql, database))
            {
                foreach (object arg in args)
                    command.Parameters.Add(new SqliteParameter { Value = arg ?? DBNull.Value });
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    affected = reader.RecordsAffected;
                    if (reader.FieldCount == 0)
                        return null;
                    for (int i = 0; columns != null && i < reader.FieldCount; i++)
                        columns.Add(reader.GetName(i));
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(value => value is DBNull ? null : value).ToArray());
                    }
                    return rows;
                }
            }
        }

        private static List<object[]> Query(string sql, params object[] args)
        {
            int affected;
            return Run(sql, args, out affected);
        }

        private static string Table(string provider)
        {
            return "\"" + provider.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>The query for a provider's rows whose first column is one of count values.</summary>
        private static string ByFirstColumn(string provider, int count)
        {
            string first = Table(Columns(provider)[0]);
            return "SELECT * FROM " + Table(provider) + " WHERE " + first + " IN (" + string.Join(", ", Enumerable.Repeat("?", count)) + ")";
        }

        private static List<string> Columns(string provider)
        {
            List<string> columns = new List<string>();
            int affected;
            Run("SELECT * FROM " + Table(provider) + " LIMIT 0", new object[0], out affected, columns);
            return columns;
        }

        private static string Show(object value)
        {
            object[] items = value as object[];
            return items == null ? Convert.ToString(value) : "[" + string.Join(", ", items.Select(Show)) + "]";
        }

        /// <summary>Logs the call; every operation but ProgramLogin needs a logged-in session.</summary>
        private void Call(string operation, object argument)
        {
            Console.WriteLine(operation + " (" + user + ") " + Show(argument));
            if (user == null && operation != "ProgramLogin")
                throw new FaultException("La sesión no ha ingresado: llame primero a ProgramLogin");
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Call("AS_ApplyUpdates", ProviderName);
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    int affected;
                    Run("INSERT OR REPLACE INTO " + Table(ProviderName) + " VALUES (" + string.Join(", ", row.Select(value => "?")) + ")", row, out affected);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Call("AS_GetRecords", ProviderName);
            string sql = CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText;
            IEnumerable<object[]> rows = Query(sql, Params.Where(value => value != null && !"".Equals(value)).ToArray());
            if (Count >= 0)
                rows = rows.Take(Count);
            object[] records = rows.ToArray<object>();
            RecsOut = records.Length;
            return records;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Call("AS_DataRequest", ProviderName);
            return Query(ByFirstColumn(ProviderName, Data.Length), Data).ToArray<object>();
        }

        public object AS_GetProviderNames()
        {
            Call("AS_GetProviderNames", null);
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(row => row[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Call("AS_GetParams", ProviderName);
            return Columns(ProviderName).ToArray<object>();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Call("AS_RowRequest", ProviderName);
            return Query(ByFirstColumn(ProviderName, 1), Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Call("AS_Execute", CommandText);
            int affected;
            Run(CommandText, Params as object[] ?? new[] { Params }, out affected);
            Params = affected;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Call("ProgramLogin", pDataIN[0]);
            AppServerHost host = (AppServerHost)OperationContext.Current.Host;
            if (pDataIN.Length == 2 && Equals(pDataIN[0], host.User) && Equals(pDataIN[1], host.Password))
            {
                user = host.User;
                pDataOUT = new object[] { user };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave no válidos";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Call("Generic", pDataIN);
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Call("BuscarFechaServidor", null);
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Call("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Call("BuscarPathProgramaArreglo", pArrPrograma);
            pDataOUT = pArrPrograma.Select(code => (object)(code + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Call("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Call("AsignaEmpresa", pDataIN);
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Call("EjecutarSQL", pDataIN[0]);
            try
            {
                int affected;
                List<object[]> rows = Run((string)pDataIN[0], pDataIN.Skip(1), out affected);
                pDataOUT = rows != null ? rows.ToArray<object>() : new object[] { affected };
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }
    }
}
