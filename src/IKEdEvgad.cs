/*
 * Declares the COM-visible contract that KEdEvgad implements. It covers channel setup, a login
 * call, and operations that pass loosely typed object values on to the remote service.
 */
using System;
using System.Runtime.InteropServices;

namespace KEdEvgadBD
{
    /// <summary>
    /// The fixed Guid keeps this interface's identity stable for registered COM clients.
    /// </summary>
    [ComVisible(true),
    Guid("4EEAAEE6-5F13-4ECC-848B-E477978BE77C")]
    public interface IKEdEvgad
    {
        void Set_Appserver(String valueA, String valueB);

        int ProgramLogin(object p_data_in, out Object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out Object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out Object pDataOUT, out string pStError); 
    }
}
