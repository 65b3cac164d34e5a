/*
 * Defines the COM-visible contract for the gateway's non-table operations: setting the server
 * address, logging in, generic and SQL calls, and utility lookups. Array arguments are typed as
 * object, and KNmLiIPS casts them to object[].
 */
using System;
using System.Runtime.InteropServices;

namespace KNmLiIPSBD
{
    [Guid("B7D49D5C-A727-4290-81A3-83D7D4F81400")]
    [ComVisible(true)]
    public interface IDataGateway
    {
        /// <summary>
        /// In KNmLiIPS this creates the channel that every other member calls through, so it must
        /// run first.
        /// </summary>
        void Set_Appserver(string host, string port);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
