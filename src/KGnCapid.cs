/*
 * Exposes a COM object that forwards each call to a WCF service channel held in com, converting
 * COM variants to object arrays on the way in and turning service errors into COMException on the
 * way out. Set_Appserver must run first to build the channel, and then ProgramLogin, whose input
 * is kept so that InicializaServer can rebuild the channel and log in again. AS_ApplyUpdates,
 * AS_GetRecords, AS_DataRequest, AS_GetProviderNames, AS_GetParams, AS_RowRequest and EjecutarSQL
 * react to a CommunicationException by reconnecting and repeating the call once; the other members
 * only rethrow. Dispose closes the channel, or aborts it if it has faulted.
 */
using System;
using KGnCapidBD.ServiceReference;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Xml.Serialization;
using System.ServiceModel.Description;

namespace KGnCapidBD
{
#region Interfaz

    /// <summary>
    /// Interfaz con la que accedemos al COM.
    /// </summary>
    [Guid("8335E9BF-8E1C-4E3A-847F-C76650CD5BEF")]
    [ComVisible(true)]
    public interface IKGnCapid
    {
        /// <summary>
        /// Stores the two values used to build the service channel and replaces that channel; every
        /// other member depends on it having been called.
        /// </summary>
        void Set_Appserver(String valueA, String valueB);

        /// <summary>
        /// Returns the service's login result; InicializaServer treats 1 as a rejected login, and
        /// transport failures come back as 0 with the error text in p_txtError.
        /// </summary>
        Int32 ProgramLogin(
                    Object p_data_in,
                    out Object p_data_out,
                    out String p_txtError);

        /// <summary>
        /// Sends a generic request as an object array; a DBNull input is sent as a one-element
        /// array holding an empty string.
        /// </summary>
        int Generic(object pDataIN,out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma,
                               String pStParams,
                               String pStTipUsua,
                               String pStCodUsua,
                    out object pDataOUT);

        Int32 GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);

        /// <summary>
        /// Runs a request through the service and returns its result code, output array and error
        /// text, reconnecting once on a transport failure or timeout.
        /// </summary>
        Int32 EjecutarSQL(object pDataIN, out object pDataOUT, out String pStError);
    }

#endregion

    /// <summary>
    /// Clase KGnCapid de tipo COM.
    /// </summary>
    [Guid("C6813A22-9651-4318-8E2A-641F26B2FDBA")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KGnCapidBD.KGnCapid")]
    public class KGnCapid : IKGnCapid
        , Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Service channel created by Set_Appserver; it is null until then, so a call made earlier
        /// fails with a NullReferenceException that the catch-all handlers wrap in a COMException.
        /// </summary>
        private KGnCapidBD.ServiceReference.IKGnCapidWCF com;
        /// <summary>
        /// Login input saved by ProgramLogin and replayed by InicializaServer on reconnect.
        /// </summary>
        private object g_data_in = null;
        /// <summary>
        /// Receives the output and error text of the replayed login; g_Txterror becomes the
        /// COMException message when that login returns 1.
        /// </summary>
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Values last given to Set_Appserver, reused by InicializaServer to rebuild the channel.
        /// </summary>
        private string g_valueA = null;
        private string g_valueB = null;
        /// <summary>
        /// User-facing text (inactivity time exceeded, please log in again) appended to the
        /// exception type name when a call fails on a timeout or, in members that do not reconnect,
        /// on a communication error.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KGnCapid()
            : base()
        {
        }

        /// <summary>
        /// Rebuilds the channel and replays the last login with the saved input. Only a result of 1
        /// throws; ProgramLogin returns 0 on a transport failure or timeout, so a reconnect that
        /// cannot reach the server passes silently and the caller's repeated call fails on its own.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);
            int login = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (login == 1) // Login Incorrecto
            {
                throw new COMException(g_Txterror);
            }
        }

        #region IAppServer Members

        /// <summary>
        /// Forwards a delta to the service and returns the update result, with the error count and
        /// OwnerData filled in by the service.
        /// </summary>
        public Object AS_ApplyUpdates(String ProviderName, object Delta, int MaxErrors
            , out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its handler has to come
            // first; a server-side fault is then reported as is instead of triggering a reconnect.
            try
            {
                Object Data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop passes to the
                // client as a null variant rather than an empty one.
                if (Data == null)
                {
                    return DBNull.Value;
                }
                return Data;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects, then repeats the call once; an exception from the repeated call is
                // outside the try block and reaches the caller without being wrapped.
                InicializaServer();
                Object Data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (Data == null)
                {
                    return DBNull.Value;
                }
                return Data;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                Object Data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (Data == null)
                {
                    return DBNull.Value;
                }
                return Data;
            }
            catch (Exception ex)
            {
                // The type name is joined to the message with no separator, e.g.
                // "System.InvalidCastException" followed directly by the message text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Fetches records through the service after normalising the COM arguments the service
        /// expects.
        /// </summary>
        public Object AS_GetRecords(string ProviderName, int Count, out int RecsOut
            , int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Null CommandText becomes "", and a DBNull Params becomes "" and is then wrapped
            // below, so a DBNull reaches the service as [""].
            if (CommandText == null) CommandText = "";
            if (Params is System.DBNull) Params = "";
            object[] paramv = null;
            // An array is passed as is; any other value, e.g. the string "", is wrapped in a
            // one-element array.
            if (Params is Object[])
            {
                paramv = (Object[])Params;
            }
            else
            {
                paramv = new Object[1];
                paramv[0] = Params;
            }
            try
            {
                Object Data = com.AS_GetRecords(ProviderName, Count, out RecsOut
                    , Options, CommandText, ref paramv, ref OwnerData);
                // The caller's Params is set to "" after the call, so any values the service
                // writes back into paramv are not returned through Params.
                Params = "";
                return Data;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                Object Data = com.AS_GetRecords(ProviderName, Count, out RecsOut
                    , Options, CommandText, ref paramv, ref OwnerData);
                Params = "";
                return Data;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                Object Data = com.AS_GetRecords(ProviderName, Count, out RecsOut
                    , Options, CommandText, ref paramv, ref OwnerData);
                Params = "";
                return Data;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Sends a data request; a DBNull payload is replaced by [""].
        /// </summary>
        public Object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] paramv = null;
            if (!(Data is System.DBNull))
            {
                // Any payload other than DBNull must be an object array; this cast runs before the
                // try block, so an InvalidCastException reaches the caller unwrapped.
                paramv = (Object[])Data;
            }
            else
            {
                paramv = new Object[1];
                paramv[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, paramv);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, paramv);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Marshals the return value as a VARIANT for COM callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        public Object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        [return: MarshalAs(UnmanagedType.Struct)]
        public Object AS_RowRequest(string ProviderName, object Row, int RequestType
            , ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType
                    , ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType
                    , ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Runs a provider command without reconnecting: a communication failure is rethrown with
        /// its own message. Params and OwnerData carry back whatever the service writes into them.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params
            , ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region "Propio"

        public void Set_Appserver(String valueA, String valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // Every call replaces the channel that all other members use, and it records the two
            // values that InicializaServer reuses on reconnect. The previous channel is aborted,
            // as Close would throw on one whose connection has dropped.
            if (com != null)
                ((System.ServiceModel.IClientChannel)com).Abort();
            com = new KactusDiscovery.ServiceWrapper<IKGnCapidWCF>(
                      valueA, valueB).Channel;
        }

        /// <summary>
        /// Logs in on the current channel; call it after Set_Appserver.
        /// </summary>
        public Int32 ProgramLogin(
            Object p_data_in,
            out Object p_data_out,
            out String p_txtError)
        {
            try
            {
                // Saved before the call so that InicializaServer can replay the login even if this
                // attempt fails; p_data_in must be an object array, or the cast throws and is
                // wrapped in a COMException.
                g_data_in = p_data_in;
                object[] data_in = (object[])p_data_in;
                object[] data_out;
                int result = com.ProgramLogin(data_in, out data_out, out p_txtError);
                p_data_out = data_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Transport failures and timeouts do not throw: the result is 0, p_data_out is a
                // boxed 0 and the error text carries the exception message.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Forwards a generic request and returns the service's result code and output array.
        /// </summary>
        public int Generic(object pDataIN,out object pDataOUT)
        {
            object[] sdatain;
            if (pDataIN is System.DBNull)
            {
                sdatain = new object[1];
                sdatain[0] = "";
            }
            else
            {
                // The cast runs outside the try block, so an input that is neither DBNull nor an
                // object array escapes as an unwrapped InvalidCastException.
                sdatain = (Object[])pDataIN;
            }
            try
            {
                object[] sdataout;
                int result = com.Generic(sdatain, out sdataout);
                pDataOUT = sdataout;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No reconnect here; transport errors replace the exception text with the
                // inactivity message.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the date reported by the service; its messages put two spaces between the
        /// exception type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        { 
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(String pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up program paths for an array of programs and the given parameters and user
        /// values; the cast runs inside the try block, so a non-array input comes back as a
        /// COMException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma,
                                              String pStParams,
                                              String pStTipUsua,
                                              String pStCodUsua,
                                   out object pDataOUT)
        { 
            try
            {
                object[] pDataIN = (object[])pArrPrograma;
                object[] sdataout;
                com.BuscarPathProgramaArreglo(pDataIN,pStParams,pStTipUsua,
                    pStCodUsua, out sdataout);
                pDataOUT = sdataout;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public Int32 GenerarRMT(object pDataIN)
        {
            try
            {
                // The result code is passed through to the caller unchanged.
                object[] data_in = (object[])pDataIN;
                return com.GenerarRMT(data_in);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Sends the array to the service; nothing is returned.
                object[] data_in = (object[])pDataIN;
                com.AsignaEmpresa(data_in);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The input must be an object array; a failed cast is wrapped by the catch-all handler.
        /// </summary>
        public Int32 EjecutarSQL(object pDataIN, out object pDataOUT, out String pStError)
        {
            try
            {
                object[] data_in = (object[])pDataIN;
                object[] data_out;
                int result = com.EjecutarSQL(data_in, out data_out, out pStError);
                pDataOUT = data_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The array is cast again because the copy made in the try block is out of scope
                // here; this repeated call is not covered by the sibling handlers.
                object[] data_in = (object[])pDataIN;
                object[] data_out;
                int result = com.EjecutarSQL(data_in, out data_out, out pStError);
                pDataOUT = data_out;
                return result;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] data_in = (object[])pDataIN;
                object[] data_out;
                int result = com.EjecutarSQL(data_in, out data_out, out pStError);
                pDataOUT = data_out;
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Finalizar Canal
        /// </summary>
        public void Dispose()
        {
            // A faulted channel is aborted because Close would throw on it; a channel in any other
            // state is closed normally.
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                    return;
                }
                ((System.ServiceModel.IClientChannel)com).Close();
            }
        }

        #endregion

    }
}
