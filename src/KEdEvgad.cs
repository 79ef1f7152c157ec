/*
 * Exposes a COM-callable object that forwards each call to a remote WCF service through the
 * channel held in com. It converts COM-style arguments such as DBNull and untyped objects into the
 * object[] shapes the service contract expects. Set_Appserver must run first to create the
 * channel, and ProgramLogin then records its input so InicializaServer can rebuild the channel and
 * replay that login. The six provider methods from AS_ApplyUpdates to AS_RowRequest react to a
 * CommunicationException by reconnecting that way and retrying once. Failures caught by the other
 * handlers are rethrown as COMException. Dispose closes or aborts the current channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

using KEdEvgadBD.ServiceReference;

namespace KEdEvgadBD
{
    /// <summary>
    /// Registered for COM with a fixed class Guid and ProgId; AutoDual also exposes the class's
    /// public members as a dual interface for both late- and early-bound clients.
    /// </summary>
    [ComVisible(true),
    Guid("2846D406-2602-4F0F-B8D8-1AA81C91D68D"),
    ProgId("KEdEvgadBD.KEdEvgad"),
    ClassInterface(ClassInterfaceType.AutoDual)]
    public class KEdEvgad : IKEdEvgad, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Appended after the exception type name when most methods report a timeout, and when the
        /// non-provider methods other than ProgramLogin report a communication failure.
        /// </summary>
        String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Current service channel; null until Set_Appserver runs and replaced on each reconnect,
        /// so every method reads it at call time.
        /// </summary>
        IKEdEvgadWCF com;
        /// <summary>
        /// Last input given to ProgramLogin, kept so InicializaServer can replay the same login on
        /// a new channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of a replayed login; only the error text in g_Txterror is later
        /// read, to build the exception when the replay fails.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint arguments from the last Set_Appserver call, reused by InicializaServer to build
        /// an equivalent channel.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        /// <summary>
        /// Creates no channel: a COM client must call Set_Appserver, and normally ProgramLogin,
        /// before any other member, because com stays null until then.
        /// </summary>
        public KEdEvgad()
        {
          
        }

        /// <summary>
        /// Recovery step used by the provider methods: builds a fresh channel from the stored
        /// endpoint arguments, then replays the last login input. A nonzero login result throws a
        /// COMException carrying the service's error text, so the caller's retry never runs.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);
            // Order matters: the replayed login must travel on the new channel that Set_Appserver
            // has just assigned to com.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) != 0)
            {
                throw new COMException(g_Txterror);
            }
        }

        //*****************************************************************
        //*****************************************************************
        //*************  METODOS PARA CONSUMO DEL PROVIDER  ***************
        //*****************************************************************
        //*****************************************************************
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object Datos;

            // FaultException is caught before CommunicationException because it derives from it; a
            // fault raised by the service is reported to the client, not retried.
            try
            {
                Datos = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                
                if (Datos == null)
                {
                    // A null result becomes DBNull.Value, which COM interop marshals as a null
                    // variant rather than an empty one.
                    return DBNull.Value;
                }
                else
                {
                    return Datos;
                }
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // A transport failure triggers one reconnect-and-login and then the same call
                // again. An exception from this second attempt is not handled by the sibling catch
                // clauses and reaches the caller unchanged.
                InicializaServer();

                Datos = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (Datos == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return Datos;
                }
            }
            catch (System.TimeoutException e)
            {
                // Timeouts are not retried; the client gets the exception type name, two spaces,
                // then the inactivity text.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                // Other exceptions keep their type name in the message, joined directly to the
                // original text with no separator.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM arguments before calling the service, whose contract takes Params as
        /// object[] by reference.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }

            // DBNull Params first becomes an empty string, which the next step then wraps in an
            // array.
            if (Params is System.DBNull)
            {
                Params = "";
            }

            object[] p;
            // Any non-array value is wrapped in a one-element array: DBNull ends as [""] and the
            // integer 5 as [5], while an existing object[] is passed through unchanged.
            if (Params is object[] && !(Params is System.DBNull))
            {
                p = (object[])Params;
            }
            else
            {
                p = new object[1];
                p[0] = Params;
            }


            object p_data_out;
            try
            {
                p_data_out = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                // The caller's Params comes back as an empty string, not as the array p that the
                // service may have changed through ref.
                Params = "";
                return p_data_out;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Same single reconnect-and-retry as AS_ApplyUpdates, reusing the already
                // normalized p and CommandText.
                InicializaServer();

                p_data_out = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                Params = "";
                return p_data_out;
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Any non-DBNull Data must already be an object[]. The cast runs before the try, so
        /// another type raises InvalidCastException directly instead of a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] p;
            if (!(Data is System.DBNull))
            {
                p = (object[])Data;
            }
            else
            {
                // DBNull becomes a one-element array holding an empty string, the same placeholder
                // AS_GetRecords sends.
                p = new object[1];
                p[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, p);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // One reconnect-and-retry, as in the other provider calls.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, p);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Forwards without any argument conversion; a transport failure gets one reconnect and
        /// retry.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// OwnerData passes straight through by ref, so a value the service sets is returned to the
        /// COM caller.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row is passed as an untyped object, unlike AS_DataRequest, which requires its data as an
        /// array.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }


        /// <summary>
        /// Unlike the other provider methods, a communication failure here is not retried; only its
        /// message is passed on.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        //*****************************************************************
        //*****************************************************************
        //*************  METODOS DEL DIRECTORIO ACTIVO ********************
        //*****************************************************************
        //*****************************************************************
        public int ProgramLogin(object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the call, even if the login then fails, so a later
                // InicializaServer replays this same input.
                g_data_in = p_data_in;
                // p_data_in must be an object[] or null; any other type raises
                // InvalidCastException, which the last clause turns into a COMException.
                Object[] p_data_inT = (Object[])p_data_in;
                object[] p_data_outT;
                Int32 resultado;
                resultado = com.ProgramLogin(p_data_inT, out p_data_outT, out p_txtError);

                p_data_out = p_data_outT;

                // The service's result code is returned unchanged. A nonzero value, with its text
                // in p_txtError, is what InicializaServer treats as failure.
                return resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Communication failures are not retried here, since recovery itself calls this
                // method. Every clause in this method passes on only the original message, without
                // the type name.
                if (((IClientChannel)com).State != CommunicationState.Opened)
                {
                    throw new System.Runtime.InteropServices.COMException(e.Message);
                }
                else
                {
                    throw new System.Runtime.InteropServices.COMException(e.Message);
                }
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
        }

        //*****************************************************************
        //*****************************************************************
        //*************  METODOS PARA CONSUMOS INTERNOS SISTEMAS  *********
        //*****************************************************************
        //*****************************************************************
        public int Generic(object pDataIN, out Object pDataOUT)
        {
            // DBNull input is replaced by [""]. Any other value is cast to object[] outside the
            // try, so a wrong type escapes as InvalidCastException.
            object[] p_dataIN;
            if (pDataIN is System.DBNull)
            {
                p_dataIN = new object[1];
                p_dataIN[0] = "";
            }
            else
            {
                p_dataIN = (Object[])pDataIN;
            }
            try
            {
                Object[] p_dataOut;
                Int32 resultado;
                resultado = com.Generic(p_dataIN, out p_dataOut);

                // The service's output array and result code go back to the caller unchanged.
                pDataOUT = p_dataOut;

                return resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // From here on, communication failures are not retried. The client gets the type
                // name and the inactivity text, and com stays as it is until a provider method or
                // Set_Appserver replaces it.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                // Returns the service's date value directly; the messages below separate the type
                // name from the text with two spaces.
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Passes the string straight through, with no conversion and no retry.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array argument surfaces as a COMException
                // naming InvalidCastException.
                object[] p_arrPrograma = (Object[])pArrPrograma;
                Object[] p_dataOut;
                com.BuscarPathProgramaArreglo(p_arrPrograma, pStParams, pStTipUsua, pStCodUsua, out p_dataOut);

                pDataOUT = p_dataOut;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                Object[] p_dataIN = (Object[])pDataIN;
                // Same cast-and-forward shape; the service's integer result is returned as is.
                return com.GenerarRMT(p_dataIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                Object[] p_dataIN = (Object[])pDataIN;
                // Forwards the array and returns nothing; only an exception signals failure to the
                // caller.
                com.AsignaEmpresa(p_dataIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out Object pDataOUT, out string pStError)
        {
            try
            {
                Object[] p_dataIN = (Object[])pDataIN;
                Object[] p_dataOut;
                Int32 resultado;
                // The output array and the error text both come from the service through out
                // parameters; the integer result is passed back for the caller to interpret.
                resultado = com.EjecutarSQL(p_dataIN, out p_dataOut, out pStError);
                pDataOUT = p_dataOut;

                return resultado;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }

        }



        #region MANEJO DE SERVICIOS INTERNOS
        /// <summary>
        /// The arguments are stored first so InicializaServer can rebuild the same channel later.
        /// The channel comes from the discovery wrapper, and com is replaced on every call; the
        /// previous channel is aborted first so its connection is released.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            com = new KactusDiscovery.ServiceWrapper<IKEdEvgadWCF>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }    

        /// <summary>
        /// Ends the current channel. A faulted channel is aborted because Close on a faulted WCF
        /// channel throws; otherwise Close shuts it down gracefully. Nothing happens if
        /// Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
	#endregion
    }
}
