// Stand-in for the IKNmLiIPSWCF application server, which can't be had here: it hosts AppService
// for the library's channel. Start: mono AppServer.exe PORT USER PASSWORD
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KNmLiIPSBD.ServiceReference;

namespace AppServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost host = Start(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("AppServer listening at " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Opens a host on the port that accepts only this user and password.</summary>
        public static ServiceHost Start(int port, string user, string password)
        {
            AppServerHost host = new AppServerHost(user, password);
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKNmLiIPSWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/IKNmLiIPSWCF");
            KnownTypesSerializer.Apply(endpoint.Contract);
            host.Open();
            return host;
        }
    }

    public class AppServerHost : ServiceHost
    {
        public AppServerHost(string user, string password) : base(typeof(AppService))
        {
            User = user;
            Password = password;
        }

        public string User { get; private set; }

        public string Password { get; private set; }
    }
}
