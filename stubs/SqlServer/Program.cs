// Stand-in for SQL Server: listens on 127.0.0.1 at the port given as the argument and prints
// each SQL batch it receives.
namespace SqlServer
{
	using System;
	using System.Threading;

	public static class Program
	{
		public static void Main(string[] args)
		{
			TdsServer server = new TdsServer(int.Parse(args[0]));
			server.BatchReceived += delegate(string batch) { Console.WriteLine(batch.TrimEnd() + Environment.NewLine + "GO"); };
			server.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
