// The COM host's part: it creates KNmLiIPS as the host would by its ProgId and uses it through
// IDataGateway and Midas.IAppServer. Start: mono Example.exe HOST PORT USER PASSWORD
using System;
using System.Linq;
using KNmLiIPSBD;
using Midas;

namespace Example
{
    /// <summary>
    /// Demonstrates one KNmLiIPS object driven through both of its interfaces, with the arguments
    /// taken as host, port, user and password.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Both interface references point at this one instance, so the login made through
            // gateway also covers the provider calls below.
            KNmLiIPS server = new KNmLiIPS();
            IDataGateway gateway = server;
            IAppServer provider = server;

            // The server address has to be set before ProgramLogin, because every later call goes
            // to it.
            gateway.Set_Appserver(args[0], args[1]);
            object login;
            string error;
            Console.WriteLine("ProgramLogin: " + gateway.ProgramLogin(new object[] { args[2], args[3] }, out login, out error) + " " + error);

            object created;
            gateway.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS clientes (id INTEGER PRIMARY KEY, nombre TEXT)" }, out created, out error);
            Console.WriteLine("EjecutarSQL: " + Show(created) + " " + error);

            int errors;
            object ownerData = null;
            // Each inner array is one row, with its values in the table's column order.
            object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
            Console.WriteLine("AS_ApplyUpdates: " + Show(provider.AS_ApplyUpdates("clientes", delta, 0, out errors, ref ownerData)) + ", errors " + errors);

            int records;
            object parameters = DBNull.Value;
            // A count of -1 and a null command text ask for the whole table; the AppServer host
            // limits rows only when the count is zero or more.
            object rows = provider.AS_GetRecords("clientes", -1, out records, 0, null, ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + records + " " + Show(rows));

            Console.WriteLine("AS_GetProviderNames: " + provider.AS_GetProviderNames());
            Console.WriteLine("BuscarFechaServidor: " + gateway.BuscarFechaServidor());
            server.Dispose();
        }

        private static string Show(object value)
        {
            object[] items = value as object[];
            // Flattens nested arrays recursively, so a result of one row { 1, "Ana" } prints as
            // [[1, Ana]].
            return items == null ? Convert.ToString(value) : "[" + string.Join(", ", items.Select(Show)) + "]";
        }
    }
}
