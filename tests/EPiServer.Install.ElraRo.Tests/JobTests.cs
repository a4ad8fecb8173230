/*
 * xUnit tests that drive Installer end to end. They set wizard controls, call Install and check
 * the site's Web.config, its version file and the SQL batches that the server received. Each test
 * gets its own site folder, except the upgrade test, which runs a second Installer on the first
 * one's folder. Value reads through XPath and gives null for a missing node, so an absent entry
 * shows as a failed Assert.Equal and not as a NullReferenceException.
 */
namespace EPiServer.Install.ElraRo.Tests
{
	using System.IO;
	using System.Linq;
	using System.Xml;
	using Xunit;

	public class JobTests
	{
		private static string Value(XmlDocument doc, string xpath)
		{
			XmlNode node = doc.SelectSingleNode(xpath);
			// For an attribute node, Value is the attribute's text.
			return node == null ? null : node.Value;
		}

		[Fact]
		public void InstallWritesTheSiteWebConfigAndRunsTheInstallScript()
		{
			Installer installer = new Installer();
			string[] batches = installer.Install();

			Assert.Equal("2.2.0.0", File.ReadAllText(Path.Combine(installer.Site, "garlaza_version")));
			XmlDocument config = installer.WebConfig();
			// The expected string is built from the same port that Installer typed, so the two
			// compare exactly.
			Assert.Equal(Installer.ConnectionString(Installer.Server.Port), Value(config, "/configuration/connectionStrings/add[@name='GarlaZa']/@connectionString"));
			Assert.Equal("?", Value(config, "/configuration/location[@path='Torletia/Admin']/system.web/authorization/deny/@users"));
			foreach (string folder in new[] { "Images", "Js", "Styles" })
				Assert.Equal("*", Value(config, "/configuration/location[@path='Torletia/Admin/" + folder + "']/system.web/authorization/allow/@users"));
			string web = "/configuration/system.web/";
			Assert.Equal("GarlaZa.Core.Web.HttpModule, GarlaZa.Core.Web", Value(config, web + "httpModules/add[@name='GarlaZa']/@type"));
			Assert.NotNull(Value(config, web + "httpModules/add[@name='ScriptModule']/@type"));
			// Sequences are compared item by item, so both the order of the handlers and the
			// repeated *.asmx entry are checked.
			Assert.Equal(new[] { "*.asmx", "*.asmx", "*_AppService.axd", "ScriptResource.axd", "cachedimageservice.axd" },
				config.SelectNodes(web + "httpHandlers/*/@path").Cast<XmlNode>().Select(n => n.Value));
			Assert.Equal("Forms", Value(config, web + "authentication/@mode"));
			Assert.Equal("false", Value(config, web + "pages/@validateRequest"));
			// The .NET configuration system requires configSections to be the first child of
			// configuration.
			Assert.Equal("configSections", config.DocumentElement.FirstChild.Name);
			Assert.Equal("GarlaZa.Core.Cache.Configuration.CacheSection,GarlaZa.Core.Cache", Value(config, "/configuration/configSections/sectionGroup[@name='torletia']/section[@name='garlaza.core.cache']/@type"));
			Assert.Equal("defaultCacheExpirationProvider", Value(config, "/configuration/torletia/garlaza.core.cache/cacheExpirationProvider/@name"));
			Assert.Equal("GarlaZaMembershipProvider", Value(config, web + "membership/@defaultProvider"));
			Assert.Equal("GarlaZaRoleProvider", Value(config, web + "roleManager/@defaultProvider"));

			// Nine batches: the first creates the users table, and the last creates the
			// administrator with the apostrophe doubled.
			Assert.Equal(9, batches.Length);
			Assert.Contains("CREATE TABLE dbo.GarlaZa_Users (", batches[0]);
			Assert.Contains("EXEC dbo.GarlaZa_Membership_CreateUser N'O''Neil', N'secret'", batches[8]);
		}

		[Fact]
		public void UpgradeAddsTheBindingRedirectAndRunsTheUpgradeScript()
		{
			Installer installed = new Installer();
			installed.Install();

			// This string differs from the installed one; the check near the end shows that the
			// upgrade keeps the stored connection string.
			Installer upgrade = new Installer(installed.Site, "Data Source=localhost," + Installer.Server.Port).Upgrade();
			string[] batches = upgrade.Install();

			XmlDocument config = upgrade.WebConfig();
			XmlNamespaceManager ns = new XmlNamespaceManager(config.NameTable);
			ns.AddNamespace("asm", "urn:schemas-microsoft-com:asm.v1");
			XmlElement identity = (XmlElement)config.SelectSingleNode("/configuration/runtime/asm:assemblyBinding/asm:dependentAssembly/asm:assemblyIdentity[@name='GarlaZa.Core.Web']", ns);
			// The token must be exactly 16 lowercase hex digits.
			Assert.Matches("^[0-9a-f]{16}$", identity.GetAttribute("publicKeyToken"));
			// The element right after assemblyIdentity is expected to carry newVersion; the cast
			// fails if that sibling is not an element.
			Assert.Equal("2.2.0.0", ((XmlElement)identity.NextSibling).GetAttribute("newVersion"));
			Assert.True(File.Exists(Path.Combine(upgrade.Site, "bin/GarlaZa.Core.Web.dll")));
			Assert.Equal(3, batches.Length);
			Assert.Contains("ALTER TABLE dbo.GarlaZa_Users ADD", batches[0]);
			// Still the string from the first install, not the one typed for the upgrade.
			Assert.Equal(Installer.ConnectionString(Installer.Server.Port), Value(config, "/configuration/connectionStrings/add[@name='GarlaZa']/@connectionString"));
		}

		[Fact]
		public void OverviewListsTheAdministratorOrTheReplicatingProviders()
		{
			Installer installer = new Installer();
			// The constructor typed the administrator and left the default provider selected.
			Assert.Contains("Administrator Username: O'Neil", installer.Wizard.Closer.GetOverview().Select(i => i.Text));

			// An empty role provider name must produce no role line in the overview.
			installer.IntegrationProvider("AspNetSqlMembershipProvider", "");
			string[] lines = installer.Wizard.Closer.GetOverview().Select(i => i.Text).ToArray();
			Assert.Contains("Replicating MembershipProvider: AspNetSqlMembershipProvider", lines);
			// With the integration provider, the administrator lines are dropped as well.
			Assert.DoesNotContain(lines, l => l.StartsWith("Replicating RoleProvider") || l.StartsWith("Administrator"));
		}

		[Theory]
		[InlineData("nodb", false)]
		[InlineData("upgrade", false)]
		[InlineData("integration", false)]
		[InlineData("", true)]
		public void SecurityStepIsShownOnlyForAFreshInstallWithTheDatabaseScriptAndTheDefaultProvider(string choice, bool shown)
		{
			Installer installer = new Installer();
			if (choice == "nodb")
				installer.Find<System.Windows.Forms.CheckBox>("rfc_main", "checkBoxRunDbScript").Checked = false;
			if (choice == "upgrade")
				installer.Upgrade();
			if (choice == "integration")
				installer.IntegrationProvider("a", "b");
			// Three moves forward; when the security page is shown it is the current step after
			// the third move.
			installer.Wizard.MoveNext();
			installer.Wizard.MoveNext();

			installer.Wizard.MoveNext();
			// When the page is skipped, the test expects no current step here.
			Assert.Same(shown ? installer.Wizard.GetStep("rfc_security") : null, installer.Wizard.CurrentStep);
			if (!shown)
			{
				// One move back must return to rfc_main, so the skip also holds when going back.
				installer.Wizard.MoveBack();
				Assert.Same(installer.Wizard.GetStep("rfc_main"), installer.Wizard.CurrentStep);
			}
		}

		[Fact]
		public void IntegrationProviderPointsWebConfigAtTheTypedProviders()
		{
			Installer installer = new Installer().IntegrationProvider("AspNetSqlMembershipProvider", "AspNetSqlRoleProvider");
			installer.Install();

			XmlDocument config = installer.WebConfig();
			Assert.Equal("AspNetSqlRoleProvider", Value(config, "/configuration/system.web/roleManager/@defaultProvider"));
			Assert.Equal("GarlaZaIntegrationMembershipProvider", Value(config, "/configuration/system.web/membership/@defaultProvider"));
			// The membership entry wraps the typed provider through its provider attribute, while
			// roleManager names the typed role provider directly.
			Assert.Equal("AspNetSqlMembershipProvider", Value(config, "/configuration/system.web/membership/providers/add[@name='GarlaZaIntegrationMembershipProvider']/@provider"));
		}

		[Fact]
		public void InstallingTwiceAddsNoSecondEntry()
		{
			Installer installer = new Installer();
			installer.Install();
			// The whole document is compared, so a repeated element or a changed attribute on the
			// second run fails the test.
			string once = installer.WebConfig().OuterXml;
			installer.Install();

			Assert.Equal(once, installer.WebConfig().OuterXml);
		}

		[Fact]
		public void InstallKeepsTheSiteWebConfigAndEditsItsConnectionStringsFile()
		{
			Installer installer = new Installer();
			Directory.CreateDirectory(installer.Site);
			// The site already has its own appSetting and keeps its connection strings in
			// cs.config through configSource.
			File.WriteAllText(Path.Combine(installer.Site, "Web.config"), "<configuration><appSettings><add key='site' value='own' /></appSettings><connectionStrings configSource='cs.config' /><system.web /></configuration>");
			File.WriteAllText(Path.Combine(installer.Site, "cs.config"), "<connectionStrings />");
			installer.Install();

			Assert.Equal("own", Value(installer.WebConfig(), "/configuration/appSettings/add[@key='site']/@value"));
			XmlDocument external = new XmlDocument();
			external.Load(Path.Combine(installer.Site, "cs.config"));
			// The connection string is expected in the external file, not in Web.config.
			Assert.Equal(Installer.ConnectionString(Installer.Server.Port), Value(external, "/connectionStrings/add[@name='GarlaZa']/@connectionString"));
		}

		[Fact]
		public void AFailedConnectionLeavesTheSiteUntouched()
		{
			// Binds port 0 on loopback, reads the port it got, then releases it, so nothing
			// listens there and the connection fails.
			System.Net.Sockets.TcpListener unused = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			unused.Start();
			int port = ((System.Net.IPEndPoint)unused.LocalEndpoint).Port;
			unused.Stop();
			Installer installer = new Installer(null, Installer.ConnectionString(port));

			Assert.ThrowsAny<System.Exception>(() => installer.Install());
			// No site folder exists afterwards, so the failure must come before anything is
			// written to the site.
			Assert.False(Directory.Exists(installer.Site));
		}
	}
}
