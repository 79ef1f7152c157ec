// Does the COM client's part: connect, log in, apply two rows, read them back, ask the server's
// date, dispose. Arguments: host:port service user password.
using System;
using KEdEvgadBD;

namespace Client
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Disposing at the end of the block closes the channel. Per the tests, any call made
            // on the object after that throws a COMException naming ObjectDisposedException.
            using (KEdEvgad k = new KEdEvgad())
            {
                // Only the address is recorded here. An unreachable server shows up as a
                // COMException from ProgramLogin.
                k.Set_Appserver(args[0], args[1]);

                object datos;
                string error;
                int login = k.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
                Console.WriteLine("ProgramLogin: " + login + " " + Texto(datos) + " " + error);
                if (login != 0)
                {
                    return 1;
                }

                int errores;
                object owner = null;
                object rechazados = k.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, -1, out errores, ref owner);
                Console.WriteLine("AS_ApplyUpdates: errores " + errores + " " + Texto(rechazados));

                int registros;
                // DBNull.Value as the key, with -1 as the count, reads every row. The client
                // writes "" back into it.
                object parametros = DBNull.Value;
                object filas = k.AS_GetRecords("CLIENTES", -1, out registros, 0, "", ref parametros, ref owner);
                Console.WriteLine("AS_GetRecords: " + registros + " " + Texto(filas));

                Console.WriteLine("BuscarFechaServidor: " + k.BuscarFechaServidor());
            }
            return 0;
        }

        static string Texto(object valor)
        {
            object[] arreglo = valor as object[];
            // Nested arrays are formatted recursively, so the two applied rows print as {{1, Ana},
            // {2, Luis}}. A null prints as an empty string.
            return arreglo == null ? Convert.ToString(valor) : "{" + string.Join(", ", Array.ConvertAll(arreglo, Texto)) + "}";
        }
    }
}
