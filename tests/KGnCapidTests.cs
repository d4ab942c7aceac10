/*
 * Tests KGnCapid against the in-process AppServer stub, listening on a fixed port. xUnit builds a
 * new instance for each test, so each test gets its own host and client and starts logged in as
 * demo, and Dispose tears them down afterwards. Most tests check answers that the stub builds from
 * its input: echoed strings, packet lengths, or the company set in the session. Restart drops the
 * session so that tests can check when KGnCapid reconnects and replays the login. The stub's
 * provider store and Salidas are static, so they outlive each host.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KGnCapidBD;
using Xunit;

public class KGnCapidTests : IDisposable
{
    const int Port = 8741;
    /// <summary>
    /// The host starts in the field initialiser, which runs before the constructor logs in.
    /// </summary>
    ServiceHost host = AppServer.AppServer.Start(Port, "demo:secret");
    readonly KGnCapid capid = new KGnCapid();
    object dataOut, owner = "";
    string error;
    int count;

    public KGnCapidTests()
    {
        capid.Set_Appserver("localhost:" + Port, "KGnCapid");
        // The result is not checked, so a test that needs a login relies on this one having
        // worked.
        capid.ProgramLogin(new object[] { "demo", "secret" }, out dataOut, out error);
    }

    public void Dispose()
    {
        capid.Dispose();
        host.Close();
    }

    // Drops every session: the old channel's next call fails as it does when the server restarts.
    void Restart(string login = "demo:secret")
    {
        // The host closes and reopens on the same port. The new host accepts only the given
        // user:password pair.
        host.Close();
        host = AppServer.AppServer.Start(Port, login);
    }

    [Fact]
    public void ProgramLogin_accepts_refuses_and_survives_a_dropped_connection()
    {
        Assert.Equal(0, capid.ProgramLogin(new object[] { "demo", "secret" }, out dataOut, out error));
        Assert.Equal(new object[] { "demo" }, dataOut);
        Assert.Equal(1, capid.ProgramLogin(new object[] { "demo", "mala" }, out dataOut, out error));
        Assert.Contains("Usuario o clave incorrectos", error);
        Restart();
        Assert.Equal(0, capid.ProgramLogin(new object[] { "demo", "secret" }, out dataOut, out error));
        // After the dropped connection the login still returns 0, and the test expects error to
        // carry a message anyway.
        Assert.NotEmpty(error);
    }

    [Fact]
    public void AS_ApplyUpdates_stores_the_delta_and_answers_DBNull()
    {
        // The stub returns null, and the caller is expected to receive DBNull.Value.
        Assert.Equal(DBNull.Value, capid.AS_ApplyUpdates("Pedidos", new byte[] { 9 }, 0, out count, ref owner));
        Assert.Equal(0, count);
        Assert.Contains("Pedidos", (string)capid.AS_GetProviderNames());
    }

    [Fact]
    public void AS_GetRecords_returns_a_large_packet_and_wraps_Params()
    {
        // The packet is 70000 bytes, well over the 16 KB byte-array default. (byte)i wraps, so i =
        // 256 gives 0.
        byte[] packet = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
        capid.AS_ApplyUpdates("Grande", packet, 0, out count, ref owner);
        object prms = 5;
        Assert.Equal(packet, capid.AS_GetRecords("Grande", -1, out count, 0, null, ref prms, ref owner));
        Assert.Equal(70000, count);
        // The stub writes OwnerData as "count:values". "1:5" means Params went out as a
        // one-element array holding 5.
        Assert.Equal("1:5", owner);
        Assert.Equal("", prms);
        prms = DBNull.Value;
        capid.AS_GetRecords("Grande", -1, out count, 0, null, ref prms, ref owner);
        // With DBNull as Params, there is still one element, and its text is empty.
        Assert.Equal("1:", owner);
    }

    [Fact]
    public void Server_fault_reaches_the_caller_with_its_text()
    {
        object prms = 1;
        Assert.Contains("El proveedor Nunca no existe",
            Assert.Throws<COMException>(() => capid.AS_GetRecords("Nunca", -1, out count, 0, "", ref prms, ref owner)).Message);
    }

    [Fact]
    public void AS_GetParams_and_AS_RowRequest_answer_for_the_provider()
    {
        capid.AS_ApplyUpdates("Params", new byte[4], 0, out count, ref owner);
        // The stub answers with the packet length: four bytes gives 4.
        Assert.Equal(4, capid.AS_GetParams("Params", ref owner));
        Assert.Equal("Params:2:fila", capid.AS_RowRequest("Params", "fila", 2, ref owner));
    }

    [Fact]
    public void AS_DataRequest_sends_DBNull_as_an_empty_string()
    {
        Assert.Equal("P:2:a|1", capid.AS_DataRequest("P", new object[] { "a", 1 }));
        Assert.Equal("P:1:", capid.AS_DataRequest("P", DBNull.Value));
    }

    [Fact]
    public void AS_Execute_runs_and_never_reconnects()
    {
        object prms = 3;
        capid.AS_Execute("P", "CERRAR", ref prms, ref owner);
        Assert.Equal("P:CERRAR:3", prms);
        Restart();
        // After the restart, AS_Execute is not retried, and the broken channel's timeout text
        // reaches the caller.
        Assert.Contains("El tiempo de inactividad",
            Assert.Throws<COMException>(() => capid.AS_Execute("P", "CERRAR", ref prms, ref owner)).Message);
    }

    [Fact]
    public void Generic_sends_DBNull_as_an_empty_string()
    {
        Assert.Equal(2, capid.Generic(new object[] { "a", 1 }, out dataOut));
        Assert.Equal(new object[] { "", "a", 1 }, dataOut);
        Assert.Equal(1, capid.Generic(DBNull.Value, out dataOut));
        // DBNull arrives as one empty string, and the stub puts the empty company ahead of it.
        // That gives two empty strings and a count of 1.
        Assert.Equal(new object[] { "", "" }, dataOut);
    }

    [Fact]
    public void BuscarFechaServidor_gives_the_server_clock()
    {
        // The window is one minute either side, because client and server share this machine's
        // clock.
        Assert.InRange(capid.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ActualizarSalidas_records_the_program()
    {
        capid.ActualizarSalidas("PROG07");
        // Salidas is static and never cleared, so the test checks that the entry is contained
        // rather than checking the whole queue.
        Assert.Contains("demo:PROG07", AppServer.AppServer.Salidas);
    }

    [Fact]
    public void AsignaEmpresa_sets_the_company_of_later_answers()
    {
        capid.AsignaEmpresa(new object[] { "EMP01" });
        capid.BuscarPathProgramaArreglo(new object[] { "PROG01", "PROG02" }, "-p", "A", "demo", out dataOut);
        // Each entry is company/type/user/program params, using the company set earlier in the
        // same session.
        Assert.Equal(new object[] { "EMP01/A/demo/PROG01 -p", "EMP01/A/demo/PROG02 -p" }, dataOut);
    }

    [Fact]
    public void GenerarRMT_and_EjecutarSQL_answer_from_their_input()
    {
        Assert.Equal(2, capid.GenerarRMT(new object[] { "2026", "12" }));
        Assert.Equal(0, capid.EjecutarSQL(new object[] { "SELECT 1", 7 }, out dataOut, out error));
        // The company is empty because this session never set one, and 1 is the two inputs minus
        // the statement.
        Assert.Equal(new object[] { "", "SELECT 1", 1 }, dataOut);
    }

    [Fact]
    public void Dispose_closes_the_channel()
    {
        capid.Dispose();
        Assert.Throws<COMException>(() => capid.AS_GetProviderNames());
    }

    [Fact]
    public void A_call_before_Set_Appserver_names_NullReferenceException()
    {
        // The client never had Set_Appserver called, and the exception's message names the inner
        // NullReferenceException.
        Assert.Contains("System.NullReferenceException",
            Assert.Throws<COMException>(() => new KGnCapid().AS_GetProviderNames()).Message);
    }

    [Fact]
    public void A_dropped_session_reconnects_replays_the_login_and_retries()
    {
        capid.AS_ApplyUpdates("Reconexion", new byte[] { 1 }, 0, out count, ref owner);
        object prms = 1;
        Restart();
        // The packet survives the restart because the stub's store is static. The call reconnects,
        // logs in again as demo and retries.
        Assert.Equal(new byte[] { 1 }, capid.AS_GetRecords("Reconexion", 1, out count, 0, "", ref prms, ref owner));
        Restart();
        Assert.Equal(0, capid.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
        Restart("demo:otra");
        // The replayed demo:secret login is refused by the new host, and its refusal text surfaces
        // as a COMException.
        Assert.Contains("Usuario o clave incorrectos",
            Assert.Throws<COMException>(() => capid.AS_GetRecords("Reconexion", 1, out count, 0, "", ref prms, ref owner)).Message);
    }
}
