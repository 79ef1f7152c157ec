// Stand-in for the remote application server: one session per connection, its behaviour computed
// from what the client sends. Tables and provider params are the Servidor's, shared by all sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KEdEvgadBD.ServiceReference;

namespace AppServer
{
    class Sesion : IKEdEvgadWCF
    {
        readonly Servidor servidor;
        string usuario;

        public Sesion(Servidor servidor)
        {
            this.servidor = servidor;
        }

        void Validar()
        {
            if (usuario == null)
            {
                throw new FaultException("Sesión no iniciada");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usu = Convert.ToString(pDataIN[0]);
            if (usu == "" || Convert.ToString(pDataIN[1]) == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave vacíos";
                return 1;
            }
            usuario = usu;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Validar();
            List<object> rechazados = new List<object>();
            lock (servidor.Tablas)
            {
                List<object[]> filas;
                if (!servidor.Tablas.TryGetValue(ProviderName, out filas))
                {
                    servidor.Tablas[ProviderName] = filas = new List<object[]>();
                }
                foreach (object item in (object[])Delta)
                {
                    if (item is object[])
                    {
                        filas.Add((object[])item);
                    }
                    else
                    {
                        rechazados.Add(item);
                    }
                }
            }
            ErrorCount = rechazados.Count;
            return ErrorCount == 0 ? null : rechazados.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Validar();
            object clave = Params[0];
            object[] salida;
            lock (servidor.Tablas)
            {
                List<object[]> filas;
                if (!servidor.Tablas.TryGetValue(ProviderName, out filas))
                {
                    throw new FaultException("Proveedor desconocido: " + ProviderName);
                }
                IEnumerable<object[]> elegidas = "".Equals(clave) ? filas : filas.Where(f => Equals(f.FirstOrDefault(), clave));
                salida = (Count >= 0 ? elegidas.Take(Count) : elegidas).ToArray<object>();
            }
            RecsOut = salida.Length;
            return salida;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Validar();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            Validar();
            lock (servidor.Tablas)
            {
                return string.Join(",", servidor.Tablas.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Validar();
            lock (servidor.Tablas)
            {
                object p;
                servidor.Parametros.TryGetValue(ProviderName, out p);
                return p;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Validar();
            object clave = ((object[])Row)[0];
            lock (servidor.Tablas)
            {
                List<object[]> filas;
                servidor.Tablas.TryGetValue(ProviderName, out filas);
                return filas?.FirstOrDefault(f => Equals(f.FirstOrDefault(), clave));
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Validar();
            if (string.IsNullOrEmpty(CommandText))
            {
                throw new FaultException("Comando vacío");
            }
            lock (servidor.Tablas)
            {
                servidor.Parametros[ProviderName] = Params;
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Validar();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Validar();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Validar();
            Console.WriteLine("ActualizarSalidas " + usuario + ": " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Validar();
            pDataOUT = pArrPrograma.Select(p => p + ".exe " + pStParams).ToArray<object>();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Validar();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Validar();
            Console.WriteLine("AsignaEmpresa " + usuario + ": " + string.Join(", ", pDataIN));
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Validar();
            string sentencia = Convert.ToString(pDataIN[0]);
            if (sentencia == "")
            {
                pDataOUT = new object[0];
                pStError = "Sentencia vacía";
                return 1;
            }
            pDataOUT = new object[] { sentencia };
            pStError = "";
            return 0;
        }
    }
}
