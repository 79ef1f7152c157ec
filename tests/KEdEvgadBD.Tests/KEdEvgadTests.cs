/*
 * The tests run every KEdEvgad operation end to end against an in-process Servidor. xUnit builds a
 * new instance for each test, so each test starts with empty tables and a client k already logged
 * in as ADMIN, and owner is the one OwnerData passed by ref to the provider calls. Service faults
 * are expected to arrive as COMException carrying the server's text, while client-side failures
 * carry the exception's type name. Reiniciar restarts the server on the same port, which drops the
 * sessions but keeps the tables and params, to test reconnection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using AppServer;
using KEdEvgadBD;
using Xunit;

namespace KEdEvgadBD.Tests
{
    /// <summary>
    /// Drives KEdEvgad as a COM host does (Set_Appserver, ProgramLogin, then the call) against the
    /// stand-in server, started for each test on a free loopback port.
    /// </summary>
    public class KEdEvgadTests : IDisposable
    {
        /// <summary>
        /// The text the client adds after the exception's type name when a non-provider call fails
        /// on a lost connection; see 664 and 831.
        /// </summary>
        const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        readonly Servidor servidor = new Servidor();
        /// <summary>
        /// Kept so that Reiniciar can reopen the same port, which keeps the address that k and
        /// other clients were given valid.
        /// </summary>
        readonly int puerto;
        readonly KEdEvgad k;
        object owner;

        public KEdEvgadTests()
        {
            puerto = servidor.Start(0);
            k = Conectar("clave");
        }

        public void Dispose()
        {
            // Only the server is stopped; clients made by the test are not disposed here.
            servidor.Stop();
        }

        /// <summary>
        /// Gives a client with its address set but not logged in; nothing connects until its first
        /// call.
        /// </summary>
        KEdEvgad Nuevo()
        {
            KEdEvgad nuevo = new KEdEvgad();
            nuevo.Set_Appserver("127.0.0.1:" + puerto, "KEdEvgadWCF");
            return nuevo;
        }

        static int Login(KEdEvgad con, string clave, out object datos, out string error)
        {
            return con.ProgramLogin(new object[] { "ADMIN", clave }, out datos, out error);
        }

        /// <summary>
        /// The login result is ignored, so Conectar("") gives a client whose login was refused; 839
        /// relies on this.
        /// </summary>
        KEdEvgad Conectar(string clave)
        {
            KEdEvgad nuevo = Nuevo();
            object datos;
            string error;
            Login(nuevo, clave, out datos, out error);
            return nuevo;
        }

        void Reiniciar()
        {
            // Stop closes every connection, including k's, and with it the session that holds the
            // logged-in user. Tables and Parametros are Servidor fields, so they survive.
            servidor.Stop();
            servidor.Start(puerto);
        }

        /// <summary>Client connections to the server that this process still holds open.</summary>
        int Abiertas()
        {
            // CloseWait is counted as well, so a connection the server closed but this process has
            // not released still counts. Server-side sockets have the server port as their local
            // port, so they are not counted.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == puerto && (c.State == TcpState.Established || c.State == TcpState.CloseWait));
        }

        object Aplicar(string proveedor, params object[][] filas)
        {
            int errores;
            // Each row becomes one item of the Delta array. The error count is dropped and the
            // rejected value is returned.
            return k.AS_ApplyUpdates(proveedor, filas.ToArray<object>(), -1, out errores, ref owner);
        }

        object Registros(object parametros, int cuantos, out int registros)
        {
            // parametros is a local copy, so whatever the client writes back through ref is not
            // seen by the caller.
            return k.AS_GetRecords("CLIENTES", cuantos, out registros, 0, null, ref parametros, ref owner);
        }

        static string Consola(Action accion)
        {
            TextWriter antes = Console.Out;
            StringWriter salida = new StringWriter();
            // Console.Out is process-wide and the server runs in this process, so lines the server
            // writes during the action are captured. The finally block restores the writer even
            // when the action throws.
            Console.SetOut(salida);
            try
            {
                accion();
            }
            finally
            {
                Console.SetOut(antes);
            }
            return salida.ToString();
        }

        [Fact]
        public void SinServidor_LoginDaElErrorDeConexionYLaFechaElTipoYLaInactividad()
        {
            // Setting the address again on a client that is already connected is expected to leave
            // no open connection behind.
            k.Set_Appserver("127.0.0.1:" + puerto, "KEdEvgadWCF");
            Assert.Equal(0, Abiertas());

            servidor.Stop();
            KEdEvgad otro = Nuevo();

            object salida;
            string error;
            // A client that can't connect fails at login, and the message names the full net.tcp
            // address.
            COMException login = Assert.Throws<COMException>(() => Login(otro, "clave", out salida, out error));
            Assert.Contains("net.tcp://127.0.0.1:" + puerto + "/KEdEvgadWCF", login.Message);

            COMException fecha = Assert.Throws<COMException>(() => otro.BuscarFechaServidor());
            // Here the type name is followed by two spaces before the inactivity text.
            Assert.Matches(@"^System\.ServiceModel\.\w+Exception  " + Inactividad + "$", fecha.Message);
        }

        [Fact]
        public void ProgramLogin_DevuelveResultadoDatosYError()
        {
            object datos;
            string error;
            Assert.Equal(0, Login(k, "clave", out datos, out error));
            Assert.Equal(new object[] { "ADMIN" }, datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void AS_GetRecords_DevuelveLasFilasAplicadas()
        {
            Aplicar("CLIENTES", new object[] { 1, "Ana" }, new object[] { 2, "Luis" });
            int registros;
            // With DBNull.Value as Params and a count of -1, every row of the provider comes back.
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, Registros(DBNull.Value, -1, out registros));
            Assert.Equal(2, registros);
        }

        [Fact]
        public void AS_ApplyUpdates_DevuelveLoRechazadoYCuantos()
        {
            int errores;
            // "suelto" is not an object[], so it is rejected and counted, while the first row is
            // still stored.
            object rechazados = k.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 1, "Ana" }, "suelto" }, -1, out errores, ref owner);
            Assert.Equal(new object[] { "suelto" }, rechazados);
            Assert.Equal(1, errores);
        }

        [Fact]
        public void AS_DataRequest_DevuelveLosDatos()
        {
            Assert.Equal(new object[] { "a", 1 }, k.AS_DataRequest("CLIENTES", new object[] { "a", 1 }));
        }

        [Fact]
        public void AS_GetProviderNames_DevuelveLasTablas()
        {
            Aplicar("CLIENTES", new object[] { 1 });
            Aplicar("EMPRESAS", new object[] { 2 });
            // The names follow the order in which the providers were first applied.
            Assert.Equal("CLIENTES,EMPRESAS", k.AS_GetProviderNames());
        }

        [Fact]
        public void AS_Execute_GuardaLosParametrosQueDevuelveAS_GetParams()
        {
            object parametros = new object[] { 5, "x" };
            k.AS_Execute("CLIENTES", "ACTUALIZAR", ref parametros, ref owner);
            // The params stored by AS_Execute under the provider are what AS_GetParams returns.
            Assert.Equal(new object[] { 5, "x" }, k.AS_GetParams("CLIENTES", ref owner));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLaFilaDeLaClave()
        {
            Aplicar("CLIENTES", new object[] { 1, "Ana" }, new object[] { 2, "Luis" });
            // The row whose first column equals the key's first item is returned; here key 2 gives
            // {2, "Luis"}.
            Assert.Equal(new object[] { 2, "Luis" }, k.AS_RowRequest("CLIENTES", new object[] { 2 }, 0, ref owner));
        }

        [Fact]
        public void Generic_DevuelveLaEntradaYSuLongitud()
        {
            object salida;
            Assert.Equal(2, k.Generic(new object[] { "a", 2 }, out salida));
            Assert.Equal(new object[] { "a", 2 }, salida);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveElRelojDelServidor()
        {
            Assert.InRange(k.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_LlegaAlServidor()
        {
            // The server prints the user saved by k's login, so the output also proves the
            // session.
            Assert.Contains("ActualizarSalidas ADMIN: NOMINA", Consola(() => k.ActualizarSalidas("NOMINA")));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveUnaRutaPorPrograma()
        {
            object rutas;
            k.BuscarPathProgramaArreglo(new object[] { "NOMINA", "CONTA" }, "-p", "A", "ADMIN", out rutas);
            // One "name.exe params" string comes back for each program name.
            Assert.Equal(new object[] { "NOMINA.exe -p", "CONTA.exe -p" }, rutas);
        }

        [Fact]
        public void GenerarRMT_DevuelveElResultadoDelServidor()
        {
            Assert.Equal(3, k.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void AsignaEmpresa_LlegaAlServidor()
        {
            Assert.Contains("AsignaEmpresa ADMIN: 01", Consola(() => k.AsignaEmpresa(new object[] { "01" })));
        }

        [Fact]
        public void EjecutarSQL_DevuelveResultadoDatosYError()
        {
            object salida;
            string error;
            Assert.Equal(0, k.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal(new object[] { "SELECT 1" }, salida);
            Assert.Equal("", error);

            // An empty statement is reported through the result code and the error text; nothing
            // is thrown.
            Assert.Equal(1, k.EjecutarSQL(new object[] { "" }, out salida, out error));
            Assert.Equal("Sentencia vacía", error);
        }

        [Fact]
        public void FallaDelServicio_LlegaComoCOMExceptionConSuTexto()
        {
            int registros;
            // On a fresh server no rows have been applied, so CLIENTES is unknown. The message is
            // exactly the fault text, with no type name.
            Assert.Equal("Proveedor desconocido: CLIENTES", Assert.Throws<COMException>(() => Registros(DBNull.Value, -1, out registros)).Message);

            object parametros = null;
            Assert.Equal("Comando vacío", Assert.Throws<COMException>(() => k.AS_Execute("CLIENTES", "", ref parametros, ref owner)).Message);
        }

        [Fact]
        public void ReglasDeEntrada()
        {
            // Rows with the same key are all stored. With nothing rejected, the result arrives as
            // DBNull.Value.
            Assert.Equal(DBNull.Value, Aplicar("CLIENTES", new object[] { 1, "Ana" }, new object[] { 2, "Luis" }, new object[] { 1, "Otra" }));

            int registros;
            object parametros = 1;
            // A scalar 1 works as a key, just like the array at 796, so the client must wrap it.
            // In both cases the client writes "" back into Params.
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 1, "Otra" } }, k.AS_GetRecords("CLIENTES", -1, out registros, 0, "", ref parametros, ref owner));
            Assert.Equal("", parametros);
            parametros = new object[] { 2 };
            Assert.Equal(new object[] { new object[] { 2, "Luis" } }, k.AS_GetRecords("CLIENTES", -1, out registros, 0, "", ref parametros, ref owner));
            Assert.Equal("", parametros);
            // A count of 1 caps the three stored rows to one.
            Assert.Equal(1, ((object[])Registros(DBNull.Value, 1, out registros)).Length);

            // DBNull.Value sent as Data is echoed back as {""}, and Generic at 803 sees the same
            // single "" item.
            Assert.Equal(new object[] { "" }, k.AS_DataRequest("CLIENTES", DBNull.Value));
            object salida;
            Assert.Equal(1, k.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);

            // For the same bad input, Generic throws InvalidCastException directly, while
            // GenerarRMT wraps it in a COMException whose message starts with the type name.
            Assert.Throws<InvalidCastException>(() => k.Generic("x", out salida));
            Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => k.GenerarRMT("x")).Message);
        }

        [Fact]
        public void Reconexion_SoloEnLlamadasDelProveedorYReponeElLogin()
        {
            object parametros = new object[] { 5 };
            // These params are stored before the restarts and must still be there at 825.
            k.AS_Execute("CLIENTES", "ACTUALIZAR", ref parametros, ref owner);
            int registros;
            // After each restart a provider call succeeds, so the client reconnects and logs in
            // again on its own.
            Reiniciar();
            Assert.Equal(DBNull.Value, Aplicar("CLIENTES", new object[] { 1 }));
            Reiniciar();
            Assert.Equal(new object[] { new object[] { 1 } }, Registros(DBNull.Value, -1, out registros));
            Reiniciar();
            Assert.Equal(new object[] { "" }, k.AS_DataRequest("CLIENTES", DBNull.Value));
            Reiniciar();
            Assert.Equal("CLIENTES", k.AS_GetProviderNames());
            Reiniciar();
            Assert.Equal(new object[] { 5 }, k.AS_GetParams("CLIENTES", ref owner));
            Reiniciar();
            Assert.Equal(new object[] { 1 }, k.AS_RowRequest("CLIENTES", new object[] { 1 }, 0, ref owner));

            Reiniciar();
            object salida;
            // Generic is not retried after a restart. The type name is followed directly by the
            // inactivity text.
            Assert.Matches(@"^System\.ServiceModel\.\w+Exception" + Inactividad + "$", Assert.Throws<COMException>(() => k.Generic(new object[] { 1 }, out salida)).Message);

            // The provider call that follows still fails, but with text that does not start with a
            // type name, so it is a fault from the server.
            Assert.DoesNotMatch("^System", Assert.Throws<COMException>(() => k.AS_Execute("CLIENTES", "ACTUALIZAR", ref parametros, ref owner)).Message);
        }

        [Fact]
        public void Reconexion_ConLoginRechazadoDaElTextoDelServidor()
        {
            KEdEvgad rechazado = Conectar("");
            Reiniciar();
            // The reconnection repeats the refused login, and the server's refusal text becomes
            // the exception message.
            Assert.Equal("Usuario o clave vacíos", Assert.Throws<COMException>(() => rechazado.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void Dispose_CierraElCanalOLoAbortaSiFallo()
        {
            k.Dispose();
            // Calls after Dispose fail with a message naming ObjectDisposedException.
            Assert.StartsWith("System.ObjectDisposedException", Assert.Throws<COMException>(() => k.BuscarFechaServidor()).Message);

            servidor.Stop();
            KEdEvgad fallido = Nuevo();
            // The server is down, so this call fails, and disposing after the failure must not
            // throw.
            Assert.Throws<COMException>(() => fallido.BuscarFechaServidor());
            fallido.Dispose();

            // A client never given a server can be disposed.
            new KEdEvgad().Dispose();
        }
    }
}
