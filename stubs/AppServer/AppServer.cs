// Stand-in for the WCF application server: a plain net.tcp host of IKGnCapidWCF with users from its
// command line, data packets kept in memory and no database. Usage: AppServer.exe PORT user:password...
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using KGnCapidBD.ServiceReference;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServer : IKGnCapidWCF
    {
        static Dictionary<string, string> users = new Dictionary<string, string>();
        // One store for all sessions: a data packet per provider name.
        static readonly ConcurrentDictionary<string, byte[]> providers = new ConcurrentDictionary<string, byte[]>();
        // What ActualizarSalidas recorded, as "user:program".
        public static readonly ConcurrentQueue<string> Salidas = new ConcurrentQueue<string>();

        string user;
        string empresa = "";

        /// <summary>Opens the service at net.tcp://localhost:port/KGnCapid for the given user:password pairs.</summary>
        public static ServiceHost Start(int port, params string[] logins)
        {
            users = logins.Select(l => l.Split(new[] { ':' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = binding.MaxBufferSize = Int32.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            ServiceHost host = new ServiceHost(typeof(AppServer));
            host.AddServiceEndpoint(typeof(IKGnCapidWCF), binding, "net.tcp://localhost:" + port + "/KGnCapid");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            ServiceHost host = Start(int.Parse(args[0]), args.Skip(1).ToArray());
            Console.WriteLine("AppServer en net.tcp://localhost:" + args[0] + "/KGnCapid; Enter para terminar.");
            // With no console input (started in the background) it runs until killed.
            if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            host.Close();
        }

        void LoggedIn()
        {
            if (user == null) throw new FaultException("No ha iniciado sesión: llame primero a ProgramLogin");
        }

        byte[] Packet(string ProviderName)
        {
            LoggedIn();
            byte[] packet;
            if (!providers.TryGetValue(ProviderName, out packet))
                throw new FaultException("El proveedor " + ProviderName + " no existe");
            return packet;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string password;
            if (pDataIN.Length == 2 && users.TryGetValue(pDataIN[0] + "", out password) && password == pDataIN[1] + "")
            {
                user = pDataIN[0] + "";
                pDataOUT = new object[] { user };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave incorrectos: " + (pDataIN.Length > 0 ? pDataIN[0] : "");
            return 1;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            providers[ProviderName] = (byte[])Delta;
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            byte[] packet = Packet(ProviderName);
            RecsOut = packet.Length;
            // Tells back the parameters it was sent, as "count:values".
            OwnerData = Params.Length + ":" + string.Join("|", Params);
            return packet;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            return ProviderName + ":" + Data.Length + ":" + string.Join("|", Data);
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return string.Join(",", providers.Keys.OrderBy(k => k));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Packet(ProviderName).Length;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            LoggedIn();
            return ProviderName + ":" + RequestType + ":" + Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            LoggedIn();
            Params = ProviderName + ":" + CommandText + ":" + Params;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = new object[] { empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            Salidas.Enqueue(user + ":" + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(p => (object)(empresa + "/" + pStTipUsua + "/" + pStCodUsua + "/" + p + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            empresa = pDataIN[0] + "";
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            // No database: tells back the company, the statement and how many values came with it.
            pDataOUT = new object[] { empresa, pDataIN[0], pDataIN.Length - 1 };
            pStError = "";
            return 0;
        }
    }
}
