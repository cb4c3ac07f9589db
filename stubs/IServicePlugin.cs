// Stand-in for the ML.Svc service host library: the interfaces of a plug-in and of the host that loads it.
using System;

namespace ML.Svc
{
	public interface IServiceHost
	{
	}

	public interface IServicePlugin
	{
		String GetPluginName();
		Boolean Init(IServiceHost host);
		Boolean Start();
		void Stop();
	}
}
