// Stand-in for the host program that loads the installer: it builds the wizard, adds the
// installer's steps and its closer, and runs it.
namespace Setup
{
	using System;
	using System.Windows.Forms;
	using EPiServer.Install.ElraRo;
	using EPiServer.Install.ElraRo.Steps;
	using EPiServer.Install.Wizard;
	using EPiServer.Install.Wizard.Steps;

	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(CreateWizard());
		}

		public static BaseWizard CreateWizard()
		{
			BaseWizard wizard = new BaseWizard();
			wizard.AddStep("sqlserver", new SelectSQLAndIISStep());
			wizard.AddStep("rfc_main", new MainStep());
			wizard.AddStep("rfc_security", new SecurityStep());
			wizard.Closer = new Closer(wizard);
			return wizard;
		}
	}
}
