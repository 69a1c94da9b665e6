// Stand-in for the Core server and the dealer web server, which can't be had here: one console
// program that listens on 127.0.0.1 until it is stopped.
//   LanralinServer.exe --core-port N --dealer-port N --user U --password P
//                      [--downloads DIR] [--data FILE] [--iis]
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Lanralin.Core;

namespace LanralinServer
{
  static class Program
  {
    static void Main(string[] args)
    {
      string corePort = null, dealerPort = null, user = null, password = "", downloads = null;
      var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "values.tsv");
      var iis = false;
      for (int i = 0; i < args.Length; i++)
      {
        switch (args[i])
        {
          case "--core-port": corePort = args[++i]; break;
          case "--dealer-port": dealerPort = args[++i]; break;
          case "--user": user = args[++i]; break;
          case "--password": password = args[++i]; break;
          case "--downloads": downloads = args[++i]; break;
          case "--data": data = args[++i]; break;
          case "--iis": iis = true; break;
          default:
            Console.Error.WriteLine("usage: LanralinServer --core-port N --dealer-port N --user U --password P [--downloads DIR] [--data FILE] [--iis]");
            Environment.Exit(2);
            break;
        }
      }

      // Mono's WCF keeps a pool thread for each open session
      ThreadPool.SetMinThreads(100, 100);
      var coreUrl = "net.tcp://127.0.0.1:" + corePort;
      var binding = new NetTcpBinding(SecurityMode.None, false);
      binding.MaxReceivedMessageSize = 999999;
      binding.ReaderQuotas.MaxStringContentLength = 999999;
      var host = new ServiceHost(new CoreService(data));
      host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentCalls = 1000, MaxConcurrentSessions = 1000, MaxConcurrentInstances = 1000 });
      host.AddServiceEndpoint(typeof(ILanralinSession), binding, coreUrl + "/Lanralin/Core/LanralinSession");
      host.AddServiceEndpoint(typeof(ISpreadService), binding, coreUrl + "/Lanralin/Core/LanralinSpread");
      host.Open();

      var dealer = new DealerServer(int.Parse(dealerPort), coreUrl, user, password, downloads ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads"), iis);
      dealer.Start();

      Console.WriteLine("LanralinServer: core {0}, dealer {1} ({2}), user {3}", coreUrl, dealer.Url, iis ? "IIS" : "ext", user);
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
