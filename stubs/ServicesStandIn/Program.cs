// Stand-in for the remote services of the services layer (the user storage WCF service and the
// research HTTP servers), which are not reachable here.
// Run: mono ServicesStandIn.exe [userStorageBaseAddress] [researchBaseUrl] [authRefreshBaseUrl]
namespace Telbeno.Zalsatia.StandIn
{
  using System;
  using System.ServiceModel;
  using System.Threading;

  /// <summary>Starts the stand-in services on 127.0.0.1 and runs until it is stopped.</summary>
  public static class Program
  {
    public static void Main(string[] args)
    {
      string userStorageBaseAddress = args.Length > 0 ? args[0] : "http://127.0.0.1:18081/UserStorage";
      ServiceHost host = new ServiceHost(new UserStorageService());
      // Mono needs the endpoint at the exact address the client calls: base.domain.user.
      host.AddServiceEndpoint(typeof(IUserStorageServer), new BasicHttpBinding(), userStorageBaseAddress + "." + Environment.UserDomainName + "." + Environment.UserName);
      host.Open();
      string dataPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInData.xml");
      new ResearchServer(args.Length > 1 ? args[1] : "http://127.0.0.1:18080", args.Length > 2 ? args[2] : "http://127.0.0.1:18082", System.Xml.Linq.XElement.Load(dataPath)).Start();
      Console.WriteLine("ready");
      Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Writes what a request did, for whoever runs the stand-in.</summary>
    internal static void Log(string format, params object[] args)
    {
      Console.WriteLine(format, args);
    }
  }
}
