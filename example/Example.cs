// A caller as a COM client would be: Example.exe host:port service user password
using System;
using System.Runtime.InteropServices;
using KGnCapidBD;

class Example
{
    static void Main(string[] args)
    {
        // The using block disposes the client when Main ends, and calls made after Dispose fail
        // with a COMException.
        using (KGnCapid capid = new KGnCapid())
        {
            try
            {
                // Call this first: args[0] is host:port and args[1] the service name. A call made
                // before it fails with a COMException that names a NullReferenceException.
                capid.Set_Appserver(args[0], args[1]);
                // owner is passed by ref to several calls below, so any of them may replace it.
                // prms 5 goes out as the Params of AS_GetRecords.
                object dataOut, owner = "", prms = 5;
                string error;
                // A nonzero return means the login was refused, and error then holds the server's
                // text. dataOut is read only after a return of 0.
                if (capid.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) != 0)
                {
                    Console.WriteLine("ProgramLogin: " + error);
                    return;
                }
                Console.WriteLine("ProgramLogin: " + ((object[])dataOut)[0]);
                int errors, recs;
                // Prints only the type name of the answer. The tests expect DBNull here, with zero
                // errors.
                Console.WriteLine("AS_ApplyUpdates: " + capid.AS_ApplyUpdates("Clientes", new byte[] { 1, 2, 3 }, 0, out errors, ref owner).GetType().Name + ", errores " + errors);
                // BitConverter prints the packet as hyphen-separated hex, for example 01-02-03.
                // Against the test server, owner comes back as "1:5".
                Console.WriteLine("AS_GetRecords: " + BitConverter.ToString((byte[])capid.AS_GetRecords("Clientes", -1, out recs, 0, "", ref prms, ref owner)) + ", " + recs + " registros, OwnerData " + owner);
                Console.WriteLine("AS_GetProviderNames: " + capid.AS_GetProviderNames());
                Console.WriteLine("AS_GetParams: " + capid.AS_GetParams("Clientes", ref owner));
                Console.WriteLine("AS_DataRequest: " + capid.AS_DataRequest("Clientes", new object[] { "a", 1 }));
                Console.WriteLine("AS_RowRequest: " + capid.AS_RowRequest("Clientes", "fila", 2, ref owner));
                prms = 5; // AS_GetRecords handed Params back as ""
                // AS_Execute replaces prms by ref, and the next line prints the new value.
                capid.AS_Execute("Clientes", "ACTUALIZAR", ref prms, ref owner);
                Console.WriteLine("AS_Execute: " + prms);
                capid.AsignaEmpresa(new object[] { "EMP01" });
                Console.WriteLine("AsignaEmpresa: EMP01");
                Console.WriteLine("Generic: " + capid.Generic(new object[] { "x" }, out dataOut) + " " + string.Join(",", (object[])dataOut));
                Console.WriteLine("BuscarFechaServidor: " + capid.BuscarFechaServidor());
                capid.ActualizarSalidas("PROG01");
                Console.WriteLine("ActualizarSalidas: PROG01");
                capid.BuscarPathProgramaArreglo(new object[] { "PROG01" }, "-p", "A", args[2], out dataOut);
                Console.WriteLine("BuscarPathProgramaArreglo: " + string.Join(",", (object[])dataOut));
                Console.WriteLine("GenerarRMT: " + capid.GenerarRMT(new object[] { "2026", "12" }));
                Console.WriteLine("EjecutarSQL: " + capid.EjecutarSQL(new object[] { "SELECT * FROM t WHERE id = @id", 7 }, out dataOut, out error) + " " + string.Join(",", (object[])dataOut));
            }
            catch (COMException ex)
            {
                // Faults raised by the server reach here as COMException with the server's text in
                // Message.
                Console.WriteLine("COMException: " + ex.Message);
            }
        }
    }
}
