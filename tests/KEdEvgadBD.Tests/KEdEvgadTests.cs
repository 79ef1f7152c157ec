using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using KEdEvgadBD;
using Xunit;

namespace KEdEvgadBD.Tests
{
    public class KEdEvgadTests
    {
        const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        static int PuertoLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        [Fact]
        public void SinServidor_LoginDaElErrorDeConexionYLaFechaElTipoYLaInactividad()
        {
            KEdEvgad k = new KEdEvgad();
            string direccion = "127.0.0.1:" + PuertoLibre();
            k.Set_Appserver(direccion, "KEdEvgadWCF");

            object salida;
            string error;
            COMException login = Assert.Throws<COMException>(() => k.ProgramLogin(new object[] { "ADMIN", "clave" }, out salida, out error));
            Assert.Contains("net.tcp://" + direccion + "/KEdEvgadWCF", login.Message);

            COMException fecha = Assert.Throws<COMException>(() => k.BuscarFechaServidor());
            Assert.Matches(@"^System\.ServiceModel\.\w+Exception  " + Inactividad + "$", fecha.Message);
        }
    }
}
