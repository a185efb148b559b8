// Stand-in for the Windows Service Control Manager, which is not here: runs a service exe's own Main
// with that exe's .config, calls OnStart, then passes each number read from standard input to
// OnCustomCommand; "stop" or the end of input calls OnStop.
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace ScmStandIn
{
	public class Program
	{
		static void Main(string[] args)
		{
			string exe = Path.GetFullPath(args[0]);
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = exe + ".config";
			AppDomain domain = AppDomain.CreateDomain("service", null, setup);
			domain.SetData("exe", exe);
			domain.DoCallBack(RunMain);
		}

		// Under Mono, ServiceBase.Run hands its services to the field ServiceBase.RunService.
		static void RunMain()
		{
			Type callback = typeof(ServiceBase).GetNestedType("RunServiceCallback", BindingFlags.NonPublic);
			typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static)
				.SetValue(null, Delegate.CreateDelegate(callback, typeof(Program).GetMethod("Serve", BindingFlags.NonPublic | BindingFlags.Static)));
			Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData("exe")).EntryPoint.Invoke(null, null);
		}

		static void Serve(ServiceBase[] services)
		{
			Call(services[0], "OnStart", new object[] { new string[0] });
			string line;
			while((line = Console.ReadLine()) != null && line.Trim() != "stop")
			{
				int command;
				if(int.TryParse(line, out command))
				{
					Call(services[0], "OnCustomCommand", new object[] { command });
				}
			}
			Call(services[0], "OnStop", null);
		}

		static void Call(ServiceBase service, string name, object[] args)
		{
			typeof(ServiceBase).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
		}
	}
}
