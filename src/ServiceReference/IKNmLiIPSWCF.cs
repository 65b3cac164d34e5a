using System;
using System.ServiceModel;

namespace KNmLiIPSBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmLiIPSWCF", SessionMode = System.ServiceModel.SessionMode.Required)]
    public interface IKNmLiIPSWCF
    {

        #region AS_ApplyUpdates

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmLiIPSWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmLiIPSWCF/AS_ApplyUpdatesResponse")]
        object AS_ApplyUpdates(
            string ProviderName,
            object Delta,
            int MaxErrors,
            out int ErrorCount,
             ref object OwnerData);
        #endregion

        #region AS_GetRecords
        [ServiceKnownType(typeof(object[]))]

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmLiIPSWCF/AS_GetRecordsResponse")]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options,
         string CommandText, ref object[] Params, ref object OwnerData);

        #endregion

        #region AS_DataRequest

        [ServiceKnownType(typeof(object[]))]

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmLiIPSWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);

        #endregion

        #region AS_GetProviderNames

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmLiIPSWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        #endregion

        #region AS_GetParams
        [ServiceKnownType(typeof(object[]))]

        [OperationContract(Action = "http://kactus/IKNmLiIPSWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmLiIPSWCF/AS_GetParamsResponse")]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        #endregion

        #region AS_RowRequest
        [ServiceKnownType(typeof(object[]))]

        [OperationContract(Action = "http://kactus/IKNmLiIPSWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmLiIPSWCF/AS_RowRequestResponse")]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        #endregion

        #region AS_Execute

        [ServiceKnownType(typeof(object[]))]

        [OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/AS_Execute", ReplyAction = "http://kactus/IKNmLiIPSWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        #endregion

        #region ProgramLogin
        [ServiceKnownType(typeof(object[]))]

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmLiIPSWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        #endregion

        #region Genericos

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/Generic", ReplyAction = "http://kactus/IKNmLiIPSWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]

        int Generic(object[] pDataIN, out object[] pDataOUT);
        #endregion

        #region Funciones

        #region Fecha de Servidor
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmLiIPSWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();
        #endregion

        #region Actualizar Salidas
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmLiIPSWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        #endregion

        #region Buscar path programa arreglo
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmLiIPSWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]

        void BuscarPathProgramaArreglo(
                    object[] pArrPrograma,
                    string pStParams,
                    string pStTipUsua,
                    string pStCodUsua,
                    out object[] pDataOUT);
        #endregion

        #region Generar RMT
        [ServiceKnownType(typeof(object[]))]

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmLiIPSWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);
        #endregion

        #region Asignar Empresa
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmLiIPSWCF/AsignaEmpresaResponse")]

        [ServiceKnownType(typeof(object[]))]

        void AsignaEmpresa(object[] pDataIN);
        #endregion

        #region Ejecutar SQL
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmLiIPSWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmLiIPSWCF/EjecutarSQLResponse")]

        [ServiceKnownType(typeof(object[]))]

        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
        #endregion

        #endregion
    }
}
