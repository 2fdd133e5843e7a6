/*
 * Runs the service until the service controller stops it.
 */
using System.ServiceProcess;

namespace BelbeDex
{
	static class Program
	{
		static void Main()
		{
			ServiceBase.Run(new BelbeDexService());
		}
	}
}
