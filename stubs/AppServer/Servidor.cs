// Stand-in for the remote application server: no WCF server package is served here, so it speaks
// net.tcp itself over a TcpListener on 127.0.0.1 (preamble, sized envelopes, end records) and reads
// and writes the messages with the WCF client package's binary session encoder. Each operation of
// IKEdEvgadWCF is dispatched by its Action onto a Sesion, one per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KEdEvgadBD.ServiceReference;

namespace AppServer
{
    public class Servidor
    {
        const string Ns = "http://kactus";

        /// <summary>Shared by all sessions: provider name -> rows, and each provider's params.</summary>
        internal readonly Dictionary<string, List<object[]>> Tablas = new Dictionary<string, List<object[]>>();
        internal readonly Dictionary<string, object> Parametros = new Dictionary<string, object>();

        TcpListener listener;
        readonly List<TcpClient> conexiones = new List<TcpClient>();

        /// <summary>Listens on 127.0.0.1:port (0 takes a free port) and returns the port.</summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            TcpListener l = listener;
            new Thread(() => Aceptar(l)) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        /// <summary>Closes the listener and every open connection.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (conexiones)
            {
                foreach (TcpClient c in conexiones)
                {
                    c.Close();
                }
                conexiones.Clear();
            }
        }

        void Aceptar(TcpListener l)
        {
            try
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    lock (conexiones)
                    {
                        conexiones.Add(c);
                    }
                    new Thread(() => Atender(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        void Atender(TcpClient c)
        {
            try
            {
                using (c)
                {
                    NetworkStream s = c.GetStream();
                    LeerPreambulo(s);
                    s.WriteByte(0x0B);
                    MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                    Sesion sesion = new Sesion(this);
                    int registro;
                    while ((registro = s.ReadByte()) == 0x06)
                    {
                        int tamano = LeerTamano(s);
                        byte[] datos = buffers.TakeBuffer(tamano);
                        s.ReadExactly(datos, 0, tamano);
                        Message pedido = encoder.ReadMessage(new ArraySegment<byte>(datos, 0, tamano), buffers);
                        ArraySegment<byte> salida = encoder.WriteMessage(Despachar(sesion, pedido, encoder.MessageVersion), int.MaxValue, buffers);
                        s.WriteByte(0x06);
                        EscribirTamano(s, salida.Count);
                        s.Write(salida.Array, salida.Offset, salida.Count);
                        buffers.ReturnBuffer(salida.Array);
                    }
                    if (registro == 0x07)
                    {
                        s.WriteByte(0x07);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed or broken: the session ends with it.
            }
            finally
            {
                lock (conexiones)
                {
                    conexiones.Remove(c);
                }
            }
        }

        /// <summary>Reads the records up to the preamble end: version, mode, via and encoding.</summary>
        static void LeerPreambulo(Stream s)
        {
            while (true)
            {
                switch (s.ReadByte())
                {
                    case 0x00:
                        s.ReadExactly(new byte[2]);
                        break;
                    case 0x01:
                    case 0x03:
                        s.ReadByte();
                        break;
                    case 0x02:
                        s.ReadExactly(new byte[LeerTamano(s)]);
                        break;
                    case 0x0C:
                        return;
                    default:
                        throw new IOException("Preámbulo no válido");
                }
            }
        }

        /// <summary>Sizes: 7 bits a byte, low bits first, high bit set while more follow.</summary>
        static int LeerTamano(Stream s)
        {
            int valor = 0;
            for (int corrimiento = 0; ; corrimiento += 7)
            {
                int b = s.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                valor |= (b & 0x7F) << corrimiento;
                if ((b & 0x80) == 0)
                {
                    return valor;
                }
            }
        }

        static void EscribirTamano(Stream s, int valor)
        {
            while (valor >= 0x80)
            {
                s.WriteByte((byte)(valor | 0x80));
                valor >>= 7;
            }
            s.WriteByte((byte)valor);
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo, nombre, Ns, new Type[] { typeof(object[]) });
        }

        /// <summary>
        /// Calls the operation named by the Action's last segment with the in and ref parameters of
        /// the body; anything it throws goes back as a fault carrying its message.
        /// </summary>
        static Message Despachar(Sesion sesion, Message pedido, MessageVersion version)
        {
            string accion = pedido.Headers.Action;
            Message respuesta;
            try
            {
                MethodInfo metodo = typeof(IKEdEvgadWCF).GetMethod(accion.Substring(accion.LastIndexOf('/') + 1));
                ParameterInfo[] parametros = metodo.GetParameters();
                object[] args = new object[parametros.Length];
                using (XmlDictionaryReader lector = pedido.GetReaderAtBodyContents())
                {
                    lector.ReadStartElement(metodo.Name, Ns);
                    foreach (ParameterInfo p in parametros)
                    {
                        if (!p.IsOut)
                        {
                            Type tipo = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                            args[p.Position] = Serializador(tipo, p.Name).ReadObject(lector);
                        }
                    }
                }
                object resultado = metodo.Invoke(sesion, args);
                respuesta = Message.CreateMessage(version, accion + "Response", new Cuerpo(metodo, resultado, args));
            }
            catch (Exception e)
            {
                string texto = e is TargetInvocationException ? e.InnerException.Message : e.Message;
                respuesta = Message.CreateMessage(version, new FaultCode("Sender"), texto, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
            return respuesta;
        }

        /// <summary>The reply body: OpResult when not void, then the out and ref parameters in order.</summary>
        class Cuerpo : BodyWriter
        {
            readonly MethodInfo metodo;
            readonly object resultado;
            readonly object[] args;

            public Cuerpo(MethodInfo metodo, object resultado, object[] args) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escritor.WriteStartElement(metodo.Name + "Response", Ns);
                if (metodo.ReturnType != typeof(void))
                {
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                }
                foreach (ParameterInfo p in metodo.GetParameters())
                {
                    if (p.ParameterType.IsByRef)
                    {
                        Serializador(p.ParameterType.GetElementType(), p.Name).WriteObject(escritor, args[p.Position]);
                    }
                }
                escritor.WriteEndElement();
            }
        }
    }
}
