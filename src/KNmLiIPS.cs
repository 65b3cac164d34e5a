/*
 * Exposes a remote WCF service to COM clients. Each public method forwards its arguments to the
 * channel held in com, casting object arguments to object[] where the contract needs arrays, and
 * raises failures as COMException. Set_Appserver must run first to create the channel, and
 * ProgramLogin then logs in and keeps its input for replay. After a CommunicationException,
 * several methods rebuild the session through InicializaServer, which reuses the stored host, port
 * and login data, and then try the call once more. Elsewhere, timeouts surface with the fixed
 * inactivity message, except that AS_GetRecords retries them and ProgramLogin returns 1.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using KactusDiscovery;

namespace KNmLiIPSBD
{
    /// <summary>
    /// The AS_ methods implement the provider interface by forwarding to the service operations of
    /// the same names. The remaining public methods implement IDataGateway the same way.
    /// </summary>
    [Guid("63894C6B-FF25-4DF9-9C37-D26B9140D80B")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [ProgId("KNmLiIPSBD.KNmLiIPS")]
    public class KNmLiIPS : IDataGateway, IAppServer, IDisposable
    {

        /// <summary>
        /// Channel proxy assigned by Set_Appserver and null before that. A forwarding call made
        /// earlier throws NullReferenceException inside its try, and the general catch rethrows it
        /// as a COMException.
        /// </summary>
        private ServiceReference.IKNmLiIPSWCF com; 
        #region Variables globales
        /// <summary>
        /// Last input passed to ProgramLogin, kept so that InicializaServer can replay the login on
        /// a freshly built channel.
        /// </summary>
        private object g_data_in  ;
        /// <summary>
        /// Receives the output of a replayed login. It is written only by InicializaServer and is
        /// never returned to a COM caller.
        /// </summary>
        private object g_data_out ;
        /// <summary>
        /// Error text from a replayed login. It becomes the COMException message when the replay
        /// returns 1.
        /// </summary>
        private string g_Txterror ;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused by InicializaServer to rebuild
        /// the channel.
        /// </summary>
        private string g_host ;
        private string g_port ;
        /// <summary>
        /// Appended after the exception's type name when a timeout, or a communication failure in a
        /// method that does not retry, is reported. The AS_ methods and Generic join the two with
        /// no separator, and the methods from BuscarFechaServidor on put two spaces between them.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        #endregion
        #region Constructor
        /// <summary>
        /// Does nothing; no channel exists until Set_Appserver is called.
        /// </summary>
        public KNmLiIPS()
        {
        }
        #endregion
        #region  Table - AppServer Interface functions

        #region ApplyData
        /// <summary>
        /// Sends a delta to the named provider. ErrorCount and OwnerData come back from the service
        /// through out and ref.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            

            try
            {
                object Resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                
                // COM callers get DBNull.Value in place of null, on the first attempt and on the
                // retry alike.
                if (Resultado == null)
                {
                    return System.DBNull.Value;
                }
                return Resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                // Service faults pass through with their own message only. Other wrapped failures
                // get the exception's full type name prefixed.
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException e)
            {
                // The server may have applied the delta already, so a timeout is not retried.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

            // Reached only after a CommunicationException. The session is
            // rebuilt from the last address and login, then the call is tried once more. A second
            // failure is not caught here and reaches the COM caller unwrapped.
            InicializaServer();
            object Resultado1 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
            
            if (Resultado1 == null)
            {
                return System.DBNull.Value;
            }
            return Resultado1;


        }


        #endregion

        #region GetRecords

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Normalises COM-side empty values before the service call, which needs a string and
            // an object[].
            if (CommandText == null) { CommandText = ""; }

            // A DBNull Params becomes "", which the step below wraps as the one-element array
            // [""].
            if (Params is System.DBNull) {
                Params = "";
            }

            object[] parametros;

           
            // An array is passed as it is; any other value is wrapped, so 5 becomes [5].
            if (Params is object[])
            {
                parametros = (object[])(Params);
            }

            else
            {
                parametros = new object[1];
                parametros[0] = Params;
            }

            try
            {
                object Resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                // The ref Params is reset to "" after the call, so parameter values the service
                // writes back into parametros do not reach the caller.
                Params = "";

                return Resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException) { }
            catch (System.TimeoutException) { }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

            // Reached after a CommunicationException or a TimeoutException. The same parametros
            // and OwnerData are sent once more, and a second failure reaches the caller unwrapped.
            InicializaServer();
            object Resultado1 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
            Params = "";
            return Resultado1;
        }

        #endregion

        #region DataRequest
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] parametros;

            // Any Data other than DBNull must be an object[]. This cast sits outside the try, so
            // another type throws InvalidCastException without COMException wrapping.
            if (!(Data is System.DBNull))
            {
                parametros = (object[])(Data);
            }

            else
            {
                // DBNull becomes the one-element array [""].
                parametros = new object[1];
                parametros[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, parametros);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException e)
            {
                // Here a timeout is not retried. It surfaces with the fixed inactivity message,
                // unlike AS_GetRecords, which retries on timeout.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

            // Single retry after a CommunicationException, sending the same parametros.
            InicializaServer();
            return  com.AS_DataRequest(ProviderName, parametros);
        }
        #endregion

        #region AS_GetProviderNames
        /// <summary>
        /// Lists the provider names the service exposes; it retries the same way as the other
        /// provider calls.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return  com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

            InicializaServer();
            return com.AS_GetProviderNames();
        }

        #endregion

        #region AS_GetParams
        /// <summary>
        /// Fetches provider parameters. OwnerData is exchanged by ref on the first attempt and
        /// again on the retry.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

            InicializaServer();
            return  com.AS_GetParams(ProviderName, ref OwnerData);

        }
        #endregion

        #region AS_RowRequest
        /// <summary>
        /// Forwards a row request. Row and RequestType are passed through without conversion.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

            InicializaServer();
            return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
        }
        #endregion

        #region AS_Execute
        /// <summary>
        /// Unlike the other provider calls, this one does not retry on a CommunicationException; it
        /// is raised with its own message. Params and OwnerData are passed through by ref without
        /// conversion.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion

        #endregion

        #region KNmLiIPS
        #region Inicializar Server

        /// <summary>
        /// Rebuilds the channel and replays the stored login. It depends on Set_Appserver and
        /// ProgramLogin having run at least once, because it reuses g_host, g_port and
        /// g_data_in. A login result of 1 is raised as a COMException carrying the service's error
        /// text, or the connection failure's message.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            // A result of 1 may come from the service or from ProgramLogin's own handling of
            // connection failures and timeouts; either way the replay stops with a COMException.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) ==1)
            {
                throw new COMException(g_Txterror);
            }
        }
        #endregion
        /// <summary>
        /// Records the address for later rebuilds and builds a new channel, but does not log in.
        /// InicializaServer pairs it with ProgramLogin for that reason.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            
            // Replaces the channel reference each time it runs, aborting the previous channel.
            if (com != null)
                ((System.ServiceModel.ICommunicationObject)(com)).Abort();
            // The Channel of a wrapper built from host and port becomes the proxy used by every
            // forwarding method.
            com = new ServiceWrapper<ServiceReference.IKNmLiIPSWCF>(host, port).Channel;
        }
        #region Program Login
        /// <summary>
        /// Logs in on the current channel. Unlike the other methods, it reports connection failures
        /// and timeouts through its return value instead of throwing.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so even input from a failed login is what
                // InicializaServer later replays.
                g_data_in = p_data_in;

                // p_data_in must be an object[]. The cast is inside the try, so a mismatch becomes
                // a COMException.
                object[] data_in = (object[])p_data_in;

                object[] datos;
                int resultado = com.ProgramLogin(data_in, out datos, out p_txtError);
                p_data_out = datos;
                return resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Connection failures and timeouts return 1, with p_data_out set to 0 and the
                // exception message in p_txtError, which is the result InicializaServer turns into
                // a COMException.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }
        #endregion
        #region Genericos
        /// <summary>
        /// Forwards a generic request and returns the service's result code, with its data in
        /// pDataOUT.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pData;

            // DBNull becomes [""]. Any other value must be an object[], and that cast sits outside
            // the try, so a mismatch is not wrapped as a COMException.
            if (pDataIN is System.DBNull)
            {
                pData = new object[1];
                pData[0] = "";
            }
            else { pData = (object[])pDataIN; }

            try
            {
                object[] datos;
                int resultado = com.Generic(pData, out datos);

                pDataOUT = datos;

                return resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion

        #region Funciones
        /// <summary>
        /// Returns the DateTime the service reports. There is no retry, and failures other than
        /// faults carry the type name and two spaces before their text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {               
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Forwards the code unchanged and returns nothing. The error handling is the same as in
        /// BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Looks up program paths for the given array and user values, and returns the service's
        /// array through pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // pArrPrograma must be an object[]. The cast is inside the try, so a mismatch
                // becomes a COMException led by the InvalidCastException type name.
                object[] arrPrograma = (object[])(pArrPrograma);
                object[] datos;
                 com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out datos);
                 pDataOUT = datos;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result for the given array, without retrying.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pData = (object[])(pDataIN);

                return com.GenerarRMT(pData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }

        /// <summary>
        /// pDataIN must be an object[]; the cast happens inside the try, as in GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pData = (object[])(pDataIN);

                com.AsignaEmpresa(pData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Runs the request through the service and returns its result code, data and error text.
        /// This is the only method outside the provider calls that retries.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {

            try
            {
                // The cast is inside the try, so a non-array input surfaces as a COMException and
                // never reaches the retry.
                object[] pData = (object[])(pDataIN);
                object[] datos;
                int resultado = com.EjecutarSQL(pData, out datos, out pStError);
                pDataOUT = datos;
                return resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException e)
            {
                // The server may have run the statement already, so a timeout is not retried.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

            // Reached only after a CommunicationException. pDataIN is cast again and the request
            // is sent once more, and a second failure reaches the caller unwrapped.
            InicializaServer();
            object[] pData1 = (object[])(pDataIN);
            object[] datos1;
            int resultado1 = com.EjecutarSQL(pData1, out datos1, out pStError);
            pDataOUT = datos1;
            return resultado1;
        }

        #endregion

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Aborts a faulted channel, because closing a faulted WCF channel throws, and closes it
        /// otherwise. Nothing happens if Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (this.com != null)
                if (((System.ServiceModel.Channels.IChannel)(this.com)).State == System.ServiceModel.CommunicationState.Faulted)
                    ((System.ServiceModel.Channels.IChannel)(this.com)).Abort();
                else
                    ((System.ServiceModel.ICommunicationObject)(this.com)).Close(); 

        }
        #endregion
    }
}
