/*
 * A test helper that builds the wizard with Setup.Program.CreateWizard and fills the database,
 * site folder and administrator fields. It finds each control by name inside a named step. One
 * static TdsServer serves every Installer, and its batch log is shared. Parallel tests are turned
 * off for the assembly so the batch counts that Install takes belong to one test at a time. The
 * setters return this so calls can be chained.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EPiServer.Install.ElraRo.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;
	using System.Xml;
	using EPiServer.Install.Wizard;
	using SqlServer;

	/// <summary>The wizard as the Setup start builds it, on a temp site folder, with the SQL stand-in.</summary>
	public sealed class Installer
	{
		/// <summary>
		/// Started once, when the class is first used; every test connects to Server.Port.
		/// </summary>
		public static readonly TdsServer Server = StartServer();

		public readonly BaseWizard Wizard = Setup.Program.CreateWizard();
		public readonly string Site;

		public Installer(string site = null, string connectionString = null)
		{
			// Each instance gets a new folder name unless a site is passed, so a second Installer
			// can upgrade the first one's site. The folder is not created here.
			Site = site ?? Path.Combine(Path.GetTempPath(), "elraro-site-" + Guid.NewGuid().ToString("N"));
			Type("sqlserver", "textBoxSqlConnectionString", connectionString ?? ConnectionString(Server.Port));
			Type("sqlserver", "textBoxIISPath", Site);
			// The apostrophe tests SQL quoting; the install test expects it doubled as N'O''Neil'.
			Type("rfc_security", "textBoxAdminUsername", "O'Neil");
			Type("rfc_security", "textBoxAdminPassword", "secret");
			Type("rfc_security", "textBoxConfirmAdminPassword", "secret");
		}

		public static string ConnectionString(int port)
		{
			return "Data Source=127.0.0.1," + port + ";Initial Catalog=GarlaZa;User ID=sa;Password=any";
		}

		public T Find<T>(string step, string name) where T : Control
		{
			// Searches nested controls too, so fields inside group boxes are found. Single throws
			// on zero or several matches, and the cast throws on a type mismatch.
			return (T)Wizard.GetStep(step).Controls.Find(name, true).Single();
		}

		public Installer Type(string step, string name, string text)
		{
			Find<Control>(step, name).Text = text;
			return this;
		}

		public Installer Upgrade()
		{
			Find<RadioButton>("rfc_main", "radioButtonUpgrade").Checked = true;
			return this;
		}

		public Installer IntegrationProvider(string membership, string role)
		{
			// The string must match a listed item exactly for the selection to change.
			Find<ComboBox>("rfc_main", "comboBoxProvider").SelectedItem = "RFC Integration Provider";
			return Type("rfc_main", "textBoxReplicateMembershipProvider", membership).Type("rfc_main", "textBoxReplicateRoleProvider", role);
		}

		/// <summary>Runs the closer as the finish page's Install button does; returns the batches sent.</summary>
		public string[] Install()
		{
			// Takes a count before the run so that only this run's batches are returned. For
			// example, 9 earlier batches and 3 new ones make 12, and Skip(9) leaves the 3.
			int before = Server.Batches.Length;
			Wizard.Install();
			return Server.Batches.Skip(before).ToArray();
		}

		public XmlDocument WebConfig()
		{
			XmlDocument doc = new XmlDocument();
			// Throws if the run wrote no Web.config into the site folder.
			doc.Load(Path.Combine(Site, "Web.config"));
			return doc;
		}

		private static TdsServer StartServer()
		{
			TdsServer server = new TdsServer(0);
			server.Start();
			return server;
		}
	}
}
