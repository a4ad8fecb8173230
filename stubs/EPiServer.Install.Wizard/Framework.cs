// Stand-in for the smaller parts of the wizard framework, which cannot be had: the closer's base
// class, the install action, the progress interface and the setup log.
namespace EPiServer.Install.Wizard
{
	using System;
	using System.Data.SqlClient;
	using EPiServer.Install.Wizard.Controls;

	public enum InstallationAction { Install, Upgrade }

	public interface IProgressForm
	{
		void SetProgress(int percent);

		/// <summary>Sets the bar and the text; a null text keeps the last one.</summary>
		void SetProgress(int percent, string text);
	}

	/// <summary>The wizard's final step: it describes and carries out the installation.</summary>
	public abstract class CloserBase
	{
		protected CloserBase(BaseWizard wizard)
		{
			Wizard = wizard;
		}

		public BaseWizard Wizard { get; private set; }

		public abstract Version InstallVersion { get; }

		public abstract string BaseName { get; }

		public abstract OverviewCollection GetOverview();

		public abstract void Execute(SqlTransaction transaction, IProgressForm progressForm);
	}

	/// <summary>The setup log, written to the console.</summary>
	public static class Debug
	{
		public static void LogInfo(string message)
		{
			Console.WriteLine(message);
		}

		public static void LogInfoFormat(string format, params object[] args)
		{
			Console.WriteLine(format, args);
		}

		public static void LogError(string message)
		{
			Console.Error.WriteLine("ERROR: " + message);
		}

		public static void LogError(string message, Exception ex)
		{
			Console.Error.WriteLine("ERROR: " + message + Environment.NewLine + ex);
		}
	}
}
