// Stand-in for the IAppServer interface of the MIDAS type library (an outside COM type), with the members KGnCapid implements.
using System;

namespace Midas
{
    public interface IAppServer
    {
        Object AS_ApplyUpdates(String ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData);
        Object AS_DataRequest(string ProviderName, object Data);
        Object AS_GetProviderNames();
        Object AS_GetParams(string ProviderName, ref object OwnerData);
        Object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
    }
}
