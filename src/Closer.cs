/*
 * Drives one wizard closer that builds a list of overview items from the user's choices and then,
 * given a SQL transaction, installs or upgrades a web application at the IIS path picked in the
 * wizard. Execute unpacks an embedded setup zip and registers event log sources. It then branches
 * to ExecuteInstall or ExecuteUpgrade, which copy the packaged web files, run an embedded MSI,
 * stamp a version file, patch Web.config through XML helpers that look for each element before
 * creating it, and finally run a SQL script. Every step looks up wizard steps by key ("rfc_main",
 * "rfc_security", "sqlserver"), so those steps must be filled in before Execute runs. Most
 * Web.config edits go into one in-memory document that is written back once; binding redirects and
 * an external connectionStrings file are saved to disk as they are made.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using EPiServer.Install.ElraRo.Steps;
using EPiServer.Install.Wizard;
using EPiServer.Install.Wizard.Controls;
using EPiServer.Install.Wizard.Data;
using EPiServer.Install.Wizard.Steps;
using Microsoft.Win32;
using Debug = EPiServer.Install.Wizard.Debug;

namespace EPiServer.Install.ElraRo
{
	/// <summary>
	/// BaseName "rfc" and INSTALL_VERSION with its dots removed together name both the embedded
	/// setup archive and the folder it is unpacked to, e.g. "rfc2200".
	/// </summary>
	public class Closer : CloserBase
	{
		#region Public properties

		internal const string RESOURCE_NAME_EPI461_SUFFIX = "epi461";
		internal const string RESOURCE_NAME_EPICMS_SUFFIX = "epicms";
		/// <summary>
		/// Used as the file name of the plain-text version stamp that
		/// UpdateInstalledVersionIdentifier writes into the site root.
		/// </summary>
		internal const string GARLAZA_VERSION_KEY = "garlaza_version";
		internal const string INSTALL_VERSION = "2.2.0.0";

		public override Version InstallVersion
		{
			// Parsed on every read, so INSTALL_VERSION must stay in a form Version accepts, two to
			// four dot-separated numbers, or this getter throws.
			get { return new Version(INSTALL_VERSION); }
		}

		public override string BaseName
		{
			// Prefix for the embedded archive name and for the unpack folder, so changing it
			// changes both lookups together.
			get { return "rfc"; }
		}

		#endregion


		#region Constructor

		/// <summary>
		/// Only hands the wizard to CloserBase. The steps are looked up later, when each method
		/// runs, not here.
		/// </summary>
		public Closer(BaseWizard wizard)
			: base(wizard)
		{
		}

		#endregion


		#region CloserBase overrides

		/// <summary>
		/// Reads only the main and security steps and touches neither disk nor database. Four items
		/// are always added, then either up to two replicating-provider lines or one administrator
		/// line.
		/// </summary>
		public override OverviewCollection GetOverview()
		{
			// The casts throw if the step stored under that key is of another type.
			MainStep mainStep = (MainStep)this.Wizard.GetStep("rfc_main");
			SecurityStep securityStep = (SecurityStep)this.Wizard.GetStep("rfc_security");
			// Exact, case-sensitive match on the provider label. AddMembershipProviders makes the
			// same test, so both must change together.
			bool replicateUsers = mainStep.MembershipAndRoleProvider == "RFC Integration Provider";

			OverviewCollection overview = new OverviewCollection();
			overview.Add(new OverviewItem("Action: " + mainStep.InstallationAction.ToString(), true));
			// The second argument is the item's flag: fixed facts pass true, while this item and
			// the next follow the user's settings.
			overview.Add(new OverviewItem("Tables and Stored Procedures", mainStep.RunDbScript));
			overview.Add(new OverviewItem("Replicate Members and Roles", replicateUsers));
			overview.Add(new OverviewItem("Default Membership and Roles Provider: " + mainStep.MembershipAndRoleProvider, true));

			if (replicateUsers)
			{
				// A null or empty provider name is left out of the list rather than shown blank.
				if (!String.IsNullOrEmpty(mainStep.ReplicateMembershipProvider))
				{
					overview.Add(new OverviewItem("Replicating MembershipProvider: " + mainStep.ReplicateMembershipProvider, true));
				}
				if (!String.IsNullOrEmpty(mainStep.ReplicateRoleProvider))
				{
					overview.Add(new OverviewItem("Replicating RoleProvider: " + mainStep.ReplicateRoleProvider, true));
				}
			}
			else
			{
				// The admin account is listed only for a fresh install without replication. Only
				// ExecuteInstall passes the admin credentials to its SQL script, and the upgrade
				// script gets none.
				if (mainStep.InstallationAction == InstallationAction.Install)
				{
					overview.Add(new OverviewItem(String.Format("Administrator Username: {0}", securityStep.AdminUsername), true));
				}
			}

			return overview;
		}

		/// <summary>
		/// The order matters. The archive must be unpacked first, because ExecuteInstall and
		/// ExecuteUpgrade read their script and web files from the unpacked setup path. Any
		/// InstallationAction other than Install or Upgrade gets only the unpacking and the event
		/// log step.
		/// </summary>
		public override void Execute(SqlTransaction transaction, IProgressForm progressForm)
		{
			MainStep mainStep = (MainStep)Wizard.GetStep("rfc_main");
			Assembly me = this.GetType().Assembly;

			// With BaseName "rfc" this resolves to
			// "EPiServer.Install.ElraRo.Resources.rfc2200.zip". GetManifestResourceStream
			// returns null when no resource has that name.
			using (Stream sourceFile = me.GetManifestResourceStream("EPiServer.Install.ElraRo.Resources." + this.BaseName + INSTALL_VERSION.Replace(".", "") + ".zip"))
			{
				// Make sure the framework files are unpacked in place.
				progressForm.SetProgress(0, "Unpacking Required Framework Components...");
				// The same base-name-plus-digits string is later given to GetSetupResourcePath, so
				// the two must agree.
				ResourceHandler.DeflateSetupResource(sourceFile, this.BaseName + INSTALL_VERSION.Replace(".", ""), progressForm);
			}

			// Make sure the event log source for this install is created.
			this.CreateEventLogRootKeys();

			// The transaction is only handed through to the SQL step. File copies, the MSI run,
			// registry writes and Web.config saves are made outside it.
			if (mainStep.InstallationAction == InstallationAction.Install)
			{
				ExecuteInstall(transaction, progressForm);
			}
			else if (mainStep.InstallationAction == InstallationAction.Upgrade)
			{
				ExecuteUpgrade(transaction, progressForm);
			}
		}

		/// <summary>
		/// Writes the named embedded MSI into TEMP and runs it silently, blocking until msiexec
		/// exits. The resource name follows the same "EPiServer.Install.ElraRo.Resources."
		/// prefix as the setup archive.
		/// </summary>
		private void ExecuteMsiInstaller(string msiFileName)
		{
			// Get TEMP directory
			string tempPath = System.IO.Path.GetTempPath();

			// Extract msiFileName to TEMP
			Debug.LogInfo("Extracting MSI installer ...");
			// FileMode.Create creates or truncates the target in TEMP, so a file left by an
			// earlier run is replaced.
			using (Stream sourceFile = this.GetType().Assembly.GetManifestResourceStream("EPiServer.Install.ElraRo.Resources." + msiFileName))
			using (FileStream targetFile = new FileStream(System.IO.Path.Combine(tempPath, msiFileName), FileMode.Create))
			{
				// The copy moves 8192 bytes per read.
				byte[] buffer = new byte[8192];
				int readCount;

				do
				{
					readCount = sourceFile.Read(buffer, 0, buffer.Length);
					if (readCount > 0)
					{
						targetFile.Write(buffer, 0, readCount);
					}
				} while (readCount == buffer.Length);
			}

			// Execute it with msiexec /qn
			Debug.LogInfoFormat("Executing MSI installer for '{0}' ...", System.IO.Path.Combine(tempPath, msiFileName));
			// /i installs the package and /qn runs it with no user interface. The path is quoted
			// so a TEMP folder containing spaces stays one argument.
			ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("msiexec.exe", "/i \"" + System.IO.Path.Combine(tempPath, msiFileName) + "\" /qn");
			using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(psi))
			{
				// Wait for termination
				Debug.LogInfo("Waiting for MSI installer ...");
				// Blocks until msiexec exits, so the steps after this call run only once the
				// package has finished.
				process.WaitForExit();
			}
			Debug.LogInfo("MSI installer done!");
		}

		/// <summary>
		/// Doubles every single quote so the value can sit inside a SQL string literal, e.g. it's
		/// becomes it''s. A null value is returned as null.
		/// </summary>
		private static string EscapeSqlLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Fresh-install path. The site's existing Web.config, if there is one, is parsed before
		/// the package files are copied in. That pre-copy document is the one edited and saved at
		/// the end, so the site's own settings outlast the copy.
		/// </summary>
		private void ExecuteInstall(SqlTransaction transaction, IProgressForm progressForm)
		{
			SelectSQLAndIISStep sqlIISStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");
			MainStep mainStep = (MainStep)Wizard.GetStep("rfc_main");
			SecurityStep securityStep = (SecurityStep)Wizard.GetStep("rfc_security");

			// Load web.config
			string webPath = sqlIISStep.IISPath;
			string webConfigFile = Path.Combine(webPath, "Web.config");

			XmlDataDocument webConfigDoc = null;

			// With no Web.config present yet, this block is skipped and the one the package
			// supplies is loaded after the copy.
			if (File.Exists(webConfigFile))
			{
				// Verify web.config
				try
				{
					// The document is assigned before verification. If parsing works but
					// VerifyWebConfig throws, webConfigDoc is already set.
					webConfigDoc = LoadXmlDataDocumentFromFile(webConfigFile);
					VerifyWebConfig(webConfigDoc);
				}
				catch (Exception ex)
				{
					Debug.LogError("Could not load the existing web.config into memory.", ex);
					// Cancel aborts setup. After OK, a file that failed to parse leaves
					// webConfigDoc null, which sends setup to the post-copy load below. A file
					// that parsed but failed verification stays loaded and is edited as it is.
					DialogResult result = MessageBox.Show(
						"Setup found a Web.config present in the installation folder but could not read it because:\r\n" +
						ex.Message + "\r\n\r\nSetup will replace it with it's own Web.config or cancel the setup process.", "Replace Web.config",
						MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

					if (result == DialogResult.Cancel)
					{
						throw new ApplicationException("Installation was aborted by the user.");
					}
				}
			}

			Debug.LogInfo("Starting to copy files...");

			// Copy install files
			progressForm.SetProgress(0, "Copying files...");
			// Folder that Execute unpacked the embedded archive into.
			string setupPath = ResourceHandler.GetSetupResourcePath(this.BaseName + INSTALL_VERSION.Replace(".", ""));
			// For example: <setup>\Install\DB\GarlaZa 2.2.0.0.sql.
			string sqlScript = Path.Combine(setupPath, @"Install\DB\GarlaZa " + INSTALL_VERSION + ".sql");
			string fromPath = Path.Combine(setupPath, @"Install\Web");


			progressForm.SetProgress(25, null);

			// No overwrite callback is passed here, unlike ExecuteUpgrade, so a fresh install
			// writes no binding redirects.
			ResourceHandler.CopyDirectoryContents(new DirectoryInfo(fromPath), new DirectoryInfo(webPath));

			// Runs after the web files are in place and before Web.config or the database is
			// touched.
			ExecuteMsiInstaller("ASPAJAXExtSetup.msi");

			// Written before the Web.config and database work, so the stamp is already on disk if
			// either of those later fails.
			UpdateInstalledVersionIdentifier(webPath);

			progressForm.SetProgress(50, null);

			// Reached when no Web.config existed before the copy, or when its XML could not be
			// parsed and the user chose OK.
			if (webConfigDoc == null)
			{
				// No previous web.config or no well formed one was found.
				// Expect to use the one in the installation package.
				if (!File.Exists(webConfigFile))
				{
					Debug.LogError(string.Format("Expected to find a web.config at '{0}', but there was none!", webConfigFile));
					// Neither the site nor the package supplied a Web.config, so there is nothing
					// to patch.
					throw new ApplicationException("Could not find a web.config to modify. Setup cannot continue.");
				}

				try
				{
					// This loads whatever Web.config the copy left in the site folder.
					webConfigDoc = LoadXmlDataDocumentFromFile(webConfigFile);
					VerifyWebConfig(webConfigDoc);
				}
				catch (Exception ex)
				{
					Debug.LogError("Could not load the supplied web.config into memory.", ex);
					// As above: Cancel aborts, and OK goes on with either no document or a parsed
					// one that failed verification.
					DialogResult result = MessageBox.Show(
						"Setup could not load the Web.config from the installation package because:\r\n" +
						ex.Message + "\r\n\r\nSetup will replace it with it's own Web.config or cancel the setup process.", "Replace Web.config",
						MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

					if (result == DialogResult.Cancel)
					{
						throw new ApplicationException("Installation was aborted by the user.");
					}
				}
			}

			// Every edit below expects the <configuration> root. Without it, or when the user chose to
			// go on with a Web.config that could not be loaded, nothing is changed or saved, and
			// setup goes on to the database step.
			XmlElement configElement = webConfigDoc == null ? null : (XmlElement)webConfigDoc.SelectSingleNode("child::configuration");
			if (configElement != null)
			{
				// If the connection strings live in an external configSource file, that file is
				// saved at once. All other edits stay in memory until the save below.
				AddConnectionString(configElement, webPath);

				// The Admin folder denies anonymous users while its Images, Js and Styles
				// subfolders allow everyone. Each location is added only when none with that exact
				// path exists.
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin", false);
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin/Images", true);
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin/Js", true);
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin/Styles", true);

				// Module entries are matched by type, so a rerun does not add a second GarlaZa
				// module.
				ConfigureHttpModule(configElement, webConfigDoc, "GarlaZa", "GarlaZa.Core.Web.HttpModule, GarlaZa.Core.Web");

				ConfigureSystemWebExtensions(configElement, webConfigDoc);

				// Appended at the end of httpHandlers unless an add element with the same path is
				// already there.
				ConfigureHttpHandler(configElement, webConfigDoc, true, "GET", "cachedimageservice.axd", "ComponentArt.Charting.CachedImageService,ComponentArt.Charting.WebChart", null, false);

				AddFormsAuth(configElement, webConfigDoc);

				ConfigurePages(configElement, webConfigDoc);

				// Declares the section before ConfigureCacheConfigSection writes its content.
				// configSections is placed first under configuration if it has to be created.
				ConfigureConfigSection(webConfigDoc, "torletia", "garlaza.core.cache", "GarlaZa.Core.Cache.Configuration.CacheSection,GarlaZa.Core.Cache", false, "MachineToApplication");

				ConfigureCacheConfigSection(webConfigDoc, "torletia", "garlaza.core.cache");

				AddMembershipProviders(configElement, webConfigDoc);

				// FileMode.Create truncates the file, so the saved document fully replaces
				// whatever the copy left on disk.
				FileStream newWebConfig = new FileStream(webConfigFile, FileMode.Create);
				webConfigDoc.Save(newWebConfig);
				newWebConfig.Close();
			}
			else
			{
				Debug.LogInfo("Unable to find the 'configuration' element in web.config");
			}

			// Only this step uses the transaction. The admin credentials are quoted with
			// EscapeSqlLiteral and passed to ExecuteNonQueryBatch under the $adminuser$ and
			// $adminpassword$ keys.
			if (mainStep.RunDbScript)
			{
				DatabaseHelper helper = new DatabaseHelper();
				progressForm.SetProgress(75, "Creating Tables and Stored Procedures...");
				NameValueCollection replacementMappings = new NameValueCollection();
				replacementMappings["$adminuser$"] = EscapeSqlLiteral(securityStep.AdminUsername);
				replacementMappings["$adminpassword$"] = EscapeSqlLiteral(securityStep.AdminPassword);
				// A missing script file throws from the StreamReader constructor before any batch
				// is sent.
				using (StreamReader reader = new StreamReader(sqlScript))
				{
					helper.ExecuteNonQueryBatch(reader, transaction, replacementMappings);
				}
			}

			progressForm.SetProgress(100);
		}

		/// <summary>
		/// Declares configuration/configSections/sectionGroup/section, creating each missing
		/// level. configSections is created as the first child of configuration, as .NET requires.
		/// An existing section element is left untouched, whatever its attributes.
		/// </summary>
		private void ConfigureConfigSection(XmlDataDocument doc, string sectionGroupName, string sectionName, string type, bool allowLocation, string allowDefinition)
		{
			// Assumes the configuration root exists. ExecuteInstall calls this only after it has
			// found that root.
			XmlElement root = (XmlElement)doc.SelectSingleNode("child::configuration");

			XmlElement configSections = (XmlElement)root.SelectSingleNode("child::configSections");
			if (configSections == null)
			{
				configSections = doc.CreateElement("configSections");
				// PrependChild rather than AppendChild, because .NET rejects a configuration file
				// whose first child is not configSections.
				root.PrependChild(configSections);
			}

			// Groups are matched by their name attribute only, so an existing group with this name
			// is reused whatever else it holds.
			XmlElement sectionGroup = (XmlElement)configSections.SelectSingleNode(String.Format("child::sectionGroup[@name='{0}']", sectionGroupName));
			if (sectionGroup == null)
			{
				sectionGroup = doc.CreateElement("sectionGroup");
				sectionGroup.SetAttribute("name", sectionGroupName);
				configSections.AppendChild(sectionGroup);
			}

			XmlElement section = (XmlElement)sectionGroup.SelectSingleNode(String.Format("child::section[@name='{0}']", sectionName));
			if (section == null)
			{
				section = doc.CreateElement("section");
				section.SetAttribute("name", sectionName);
				section.SetAttribute("type", type);
				section.SetAttribute("allowLocation", allowLocation ? "true" : "false");
				section.SetAttribute("allowDefinition", allowDefinition);
				sectionGroup.AppendChild(section);
			}
		}

		/// <summary>
		/// Writes the content for the section that ConfigureConfigSection declares: an element
		/// named after the group directly under configuration, and inside it one named after the
		/// section, e.g. &lt;torletia&gt;&lt;garlaza.core.cache&gt;. Here the names are element
		/// names, not name attributes. Like ConfigureConfigSection, it assumes the configuration
		/// root exists.
		/// </summary>
		private void ConfigureCacheConfigSection(XmlDataDocument doc, string sectionGroupName, string sectionName)
		{
			XmlElement root = (XmlElement)doc.SelectSingleNode("child::configuration");

			XmlElement sectionGroup = (XmlElement)root.SelectSingleNode("child::" + sectionGroupName);
			if (sectionGroup == null)
			{
				sectionGroup = doc.CreateElement(sectionGroupName);
				// Appended last, since only configSections has a fixed position under
				// configuration.
				root.AppendChild(sectionGroup);
			}

			XmlElement section = (XmlElement)sectionGroup.SelectSingleNode("child::" + sectionName);
			if (section == null)
			{
				section = doc.CreateElement(sectionName);
				sectionGroup.AppendChild(section);
			}

			// The presence of any cacheExpirationProvider is enough. An existing one keeps its own
			// name, type and increment.
			XmlElement cacheExpProvider = (XmlElement)section.SelectSingleNode("child::cacheExpirationProvider");
			if (cacheExpProvider == null)
			{
				cacheExpProvider = doc.CreateElement("cacheExpirationProvider");
				cacheExpProvider.SetAttribute("name", "defaultCacheExpirationProvider");
				cacheExpProvider.SetAttribute("type", "GarlaZa.Core.Cache.CacheExpirationProvider,GarlaZa.Core.Cache");
				cacheExpProvider.SetAttribute("absoluteExpirationIncrement", "1:00:00");
				section.AppendChild(cacheExpProvider);
			}
		}

		/// <summary>
		/// Upgrade path. Compared with ExecuteInstall, it leaves the connection string, forms
		/// authentication, pages and the cache sections alone. It copies with InstallOverwriteFile
		/// as callback and runs a fixed upgrade script with no replacements.
		/// </summary>
		private void ExecuteUpgrade(SqlTransaction transaction, IProgressForm progressForm)
		{
			MainStep mainStep = (MainStep)Wizard.GetStep("rfc_main");
			SelectSQLAndIISStep sqlIISStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");

			// Load web.config
			string webPath = sqlIISStep.IISPath;
			string webConfigFile = Path.Combine(webPath, "Web.config");

			progressForm.SetProgress(0, "Copying files...");
			string setupPath = ResourceHandler.GetSetupResourcePath(this.BaseName + INSTALL_VERSION.Replace(".", ""));
			// Fixed script name. It does not follow INSTALL_VERSION, so changing that constant
			// leaves this path unchanged.
			string sqlScript = Path.Combine(setupPath, @"Upgrade\DB\GarlaZa 2.1.1.0 to 2.2.0.0.sql");
			string fromPath = Path.Combine(setupPath, @"Upgrade\Web");

			progressForm.SetProgress(25, null);

			// Web.config is loaded only after this copy. As a result, the binding redirects that
			// InstallOverwriteFile writes to disk during the copy are part of the document edited
			// below.
			ResourceHandler.CopyDirectoryContents(new DirectoryInfo(fromPath), new DirectoryInfo(webPath), new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));

			ExecuteMsiInstaller("ASPAJAXExtSetup.msi");

			UpdateInstalledVersionIdentifier(webPath);

			progressForm.SetProgress(50, null);

			// Starts out null, so the block below always runs against the Web.config present after
			// the copy.
			XmlDataDocument webConfigDoc = null;

			if (webConfigDoc == null)
			{
				// No previous web.config or no well formed one was found.
				// Expect to use the one in the installation package.
				if (!File.Exists(webConfigFile))
				{
					Debug.LogError(string.Format("Expected to find a web.config at '{0}', but there was none!", webConfigFile));
					// Without a Web.config in the site folder the upgrade cannot continue.
					throw new ApplicationException("Could not find a web.config to modify. Setup cannot continue.");
				}

				try
				{
					webConfigDoc = LoadXmlDataDocumentFromFile(webConfigFile);
					VerifyWebConfig(webConfigDoc);
				}
				catch (Exception ex)
				{
					Debug.LogError("Could not load the supplied web.config into memory.", ex);
					// After Cancel, setup aborts. After OK, a file that failed to parse leaves
					// webConfigDoc null and the file is not saved over. A file that parsed but
					// failed verification is still edited.
					DialogResult result = MessageBox.Show(
						"Setup could not load the Web.config from the installation package because:\r\n" +
						ex.Message + "\r\n\r\nSetup will replace it with it's own Web.config or cancel the setup process.", "Replace Web.config",
						MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

					if (result == DialogResult.Cancel)
					{
						throw new ApplicationException("Installation was aborted by the user.");
					}
				}
			}

			// A Web.config that could not be loaded, and that the user chose to go on with, is left as
			// it is.
			XmlElement configElement = webConfigDoc == null ? null : (XmlElement)webConfigDoc.SelectSingleNode("child::configuration");
			if (configElement != null)
			{
				// Same location, module, AJAX and handler helpers as the install path. Each adds
				// only what is missing, so entries from the earlier version are not doubled.
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin", false);
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin/Images", true);
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin/Js", true);
				ConfigureAdminLocation(configElement, webConfigDoc, "Torletia/Admin/Styles", true);

				ConfigureHttpModule(configElement, webConfigDoc, "GarlaZa", "GarlaZa.Core.Web.HttpModule, GarlaZa.Core.Web");

				ConfigureSystemWebExtensions(configElement, webConfigDoc);

				ConfigureHttpHandler(configElement, webConfigDoc, true, "GET", "cachedimageservice.axd", "ComponentArt.Charting.CachedImageService,ComponentArt.Charting.WebChart", null, false);

				// Provider defaults are rewritten from the wizard choices on every upgrade.
				AddMembershipProviders(configElement, webConfigDoc);


				// Saving replaces the file that already carries the binding redirects. They
				// survive only because they were part of the document loaded above.
				FileStream newWebConfig = new FileStream(webConfigFile, FileMode.Create);
				webConfigDoc.Save(newWebConfig);
				newWebConfig.Close();
			}
			else
			{
				Debug.LogInfo("Unable to find the 'configuration' element in web.config");
			}

			// No replacement mappings are passed, so the upgrade script receives no admin
			// credentials.
			if (mainStep.RunDbScript)
			{
				DatabaseHelper helper = new DatabaseHelper();

				progressForm.SetProgress(75, "Upgrading Tables and Stored Procedures...");
				using (StreamReader reader = new StreamReader(sqlScript))
				{
					helper.ExecuteNonQueryBatch(reader, transaction);
				}
			}

			progressForm.SetProgress(100);
		}

		/// <summary>
		/// Records INSTALL_VERSION for the site in a text file named GARLAZA_VERSION_KEY in the
		/// site folder. It is kept out of Web.config, which ExecuteInstall may save over.
		/// </summary>
		private void UpdateInstalledVersionIdentifier(string webPath)
		{
			Debug.LogInfoFormat("Recording version {0} in '{1}' ...", INSTALL_VERSION, webPath);
			// WriteAllText replaces any earlier stamp, so the file holds only the latest version,
			// e.g. 2.2.0.0.
			File.WriteAllText(Path.Combine(webPath, GARLAZA_VERSION_KEY), INSTALL_VERSION);
		}

		/// <summary>
		/// The framework uses the Windows Event Log to write Diagnostic and Trace log messages to.
		/// To make sure you can see the messages we need to make sure the EventLog has a source for
		/// the .NET Framework log sources.
		/// </summary>
		private void CreateEventLogRootKeys()
		{
			string netFrameworkPath = null;

			try
			{
				Debug.LogInfo("Locating the path of .NET Framework...");
				// If the key is missing, OpenSubKey returns null and the next call throws. The catch
				// below reports that as a missing or broken framework.
				using (RegistryKey netFrameworkKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework"))
				{
					// The value read here is the base folder that the version subfolders are
					// joined to below.
					netFrameworkPath = netFrameworkKey.GetValue("InstallRoot").ToString();
				}
				Debug.LogInfo(string.Format(".NET Framework is installed to '{0}'", netFrameworkPath));
			}
			catch (Exception ex)
			{
				Debug.LogError("Could not locate the .NET Framework!", ex);
				// The original failure is kept as the inner exception.
				throw new ApplicationException("Could not determine location of .NET Framework. Either it is not installed or the registry is broken.", ex);
			}

			// The v1.1 message file is preferred when both exist. When neither exists, no source
			// is registered and setup goes on without error.
			string netFramework1EventLogMessages = Path.Combine(netFrameworkPath, @"v1.1.4322\EventLogMessages.dll");
			string netFramework2EventLogMessages = Path.Combine(netFrameworkPath, @"v2.0.50727\EventLogMessages.dll");

			try
			{
				string eventMessagesFilePath = null;
				if (File.Exists(netFramework1EventLogMessages))
				{
					eventMessagesFilePath = netFramework1EventLogMessages;
				}
				else if (File.Exists(netFramework2EventLogMessages))
				{
					eventMessagesFilePath = netFramework2EventLogMessages;
				}

				if (eventMessagesFilePath != null)
				{
					Debug.LogInfo(@"Opening registry key HLKM\SYSTEM\CurrentControlSet\Services\EventLog\Application ...");
					// Opened writable under HKEY_LOCAL_MACHINE, which needs administrative rights.
					// Any failure in this block is turned into the ApplicationException below.
					RegistryKey eventLogWriteKey = 
						Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EventLog\Application", true);

					Debug.LogInfo(@"Creating Application Event log source Garlaza ...");
					// An existing source key is reused, and only its EventMessageFile value is
					// overwritten.
					RegistryKey garlaZaSourceKey = eventLogWriteKey.OpenSubKey("GarlaZa", true);
					if (garlaZaSourceKey == null)
					{
						garlaZaSourceKey = eventLogWriteKey.CreateSubKey("GarlaZa");
					}

					garlaZaSourceKey.SetValue("EventMessageFile", eventMessagesFilePath);
					garlaZaSourceKey.Close();

					Debug.LogInfo("Creating Application Event log source Garlaza Replication...");
					// The second source is handled the same way and points at the same message
					// file.
					RegistryKey replicationSourceKey = eventLogWriteKey.OpenSubKey("GarlaZa Replication", true);
					if (replicationSourceKey == null)
					{
						replicationSourceKey = eventLogWriteKey.CreateSubKey("GarlaZa Replication");
					}

					replicationSourceKey.SetValue("EventMessageFile", eventMessagesFilePath);
					replicationSourceKey.Close();
					eventLogWriteKey.Close();
				}
			}
			catch (Exception ex)
			{
				// Keeps the original exception as inner exception for the log.
				throw new ApplicationException("Could not create registry values needed by the Required Framework Components. Either you can't write to the registry or the registry is broken.",
					ex);
			}
		}

		/// <summary>
		/// Requires only the configuration root and its system.web child. Most helpers below do
		/// nothing when system.web is missing. Failures are thrown as ApplicationException for the
		/// callers to show in a dialog.
		/// </summary>
		private void VerifyWebConfig(XmlDataDocument doc)
		{
			Debug.LogInfo("Verifying web.config to have the required elements...");

			XmlElement configuration = (XmlElement)doc.SelectSingleNode("child::configuration");
			if (configuration == null)
			{
				throw new ApplicationException("Missing <configuration> element");
			}
			Debug.LogInfo("  configuration element found.");

			XmlElement systemWeb = (XmlElement)configuration.SelectSingleNode("child::system.web");
			if (systemWeb == null)
			{
				throw new ApplicationException("Missing <system.web> element");
			}
			Debug.LogInfo("  system.web element found.");

			Debug.LogInfo("web.config passed validation.");
		}

		private XmlDataDocument LoadXmlDataDocumentFromFile(string fileName)
		{
			// Parse errors and a missing file surface as exceptions that the callers' catch blocks
			// handle.
			XmlDataDocument doc = new XmlDataDocument();
			doc.Load(fileName);
			return doc;
		}

		/// <summary>
		/// Overwrite callback for the upgrade copy. It acts on a file named GarlaZa.*.dll coming
		/// from a bin folder whose parent is named Web, with case ignored, e.g.
		/// &lt;setup&gt;\Upgrade\Web\bin\GarlaZa.Core.Web.dll. It loads that new assembly and
		/// writes a binding redirect for it. It returns true on every path.
		/// </summary>
		private bool InstallOverwriteFile(DirectoryInfo sourceDir, DirectoryInfo destDir, string fileName)
		{
			Debug.LogInfoFormat("About to overwrite {0} in {1}", fileName, destDir);

			// If we are about to update a Garlaza assembly
			if (sourceDir.Name.Equals("bin", StringComparison.InvariantCultureIgnoreCase) &&
				sourceDir.Parent.Name.Equals("Web", StringComparison.InvariantCultureIgnoreCase) &&
				fileName.StartsWith("GarlaZa.", StringComparison.InvariantCultureIgnoreCase) &&
				fileName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
			{
				// LoadFrom loads the source file into the setup process so its name, culture,
				// token and version can be read.
				Assembly assembly = Assembly.LoadFrom(Path.Combine(sourceDir.FullName, fileName));
				ConfigureBindingRedirect(assembly);
			}

			return true;
		}

		/// <summary>
		/// Reads Web.config from disk, adds or updates one redirect and saves it straight away, so
		/// each qualifying assembly costs one load and one save.
		/// </summary>
		private void ConfigureBindingRedirect(Assembly assembly)
		{
			SelectSQLAndIISStep sqlIISStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");
			string webPath = sqlIISStep.IISPath;
			string webConfigFile = Path.Combine(webPath, "Web.config");

			XmlDataDocument webConfigDoc = LoadXmlDataDocumentFromFile(webConfigFile);

			XmlElement configElement = (XmlElement)webConfigDoc.SelectSingleNode("child::configuration");
			// A file without a configuration root is left unchanged.
			if (configElement != null)
			{
				XmlElement runtime = (XmlElement)configElement.SelectSingleNode("child::runtime");
				if (runtime == null)
				{
					runtime = webConfigDoc.CreateElement("runtime");
					configElement.AppendChild(runtime);
				}
				// assemblyBinding and its children live in this namespace. Elements created
				// without it would not be found by the asm-prefixed XPath on the next call, and
				// duplicates would pile up.
				string nsUri = "urn:schemas-microsoft-com:asm.v1";
				XmlNamespaceManager manager = new XmlNamespaceManager(configElement.OwnerDocument.NameTable);
				manager.AddNamespace("asm", nsUri);

				XmlElement assemblyBinding = (XmlElement)runtime.SelectSingleNode("child::asm:assemblyBinding", manager);
				if (assemblyBinding == null)
				{
					assemblyBinding = webConfigDoc.CreateElement("assemblyBinding", nsUri);
					runtime.AppendChild(assemblyBinding);
				}

				string name = assembly.GetName().Name;
				string publicKeyToken = string.Empty;
				string culture = assembly.GetName().CultureInfo.Name;
				// A neutral culture is written as the word neutral. The invariant culture has an
				// empty name and is not neutral, so no culture attribute is written for it.
				if (assembly.GetName().CultureInfo.IsNeutralCulture)
				{
					culture = @"neutral";
				}
				StringBuilder token = new StringBuilder();
				byte[] tokenBytes = assembly.GetName().GetPublicKeyToken();
				// Each byte becomes two lowercase hex digits, e.g. bytes 0x31 0xBF give "31bf".
				foreach (byte tokenByte in tokenBytes)
				{
					token.Append(tokenByte.ToString(@"x2"));
				}
				publicKeyToken = token.ToString();

				// An existing entry is found by name and token together, so a matching entry is
				// updated rather than duplicated.
				string whereConditionsFmt = @"child::asm:dependentAssembly[child::asm:assemblyIdentity[@name='{0}' and @publicKeyToken='{1}']]";
				XmlElement dependentAssembly = (XmlElement)assemblyBinding.SelectSingleNode(string.Format(whereConditionsFmt, name, publicKeyToken), manager);
				if (dependentAssembly == null)
				{
					dependentAssembly = webConfigDoc.CreateElement("dependentAssembly", nsUri);
					assemblyBinding.AppendChild(dependentAssembly);
				}

				XmlElement assemblyIdentity = (XmlElement)dependentAssembly.SelectSingleNode("child::asm:assemblyIdentity", manager);
				if (assemblyIdentity == null)
				{
					assemblyIdentity = webConfigDoc.CreateElement("assemblyIdentity", nsUri);
					dependentAssembly.AppendChild(assemblyIdentity);
				}
				// The identity attributes are set on every call, so a reused element is brought in
				// line with the loaded assembly.
				assemblyIdentity.SetAttribute("name", name);
				assemblyIdentity.SetAttribute("publicKeyToken", publicKeyToken);
				if (!string.IsNullOrEmpty(culture))
				{
					assemblyIdentity.SetAttribute("culture", culture);
				}

				XmlElement bindingRedirect = (XmlElement)dependentAssembly.SelectSingleNode("child::asm:bindingRedirect", manager);
				if (bindingRedirect == null)
				{
					bindingRedirect = webConfigDoc.CreateElement("bindingRedirect", nsUri);
					dependentAssembly.AppendChild(bindingRedirect);
				}
				bindingRedirect.SetAttribute("oldVersion", "1.9.9.0-2.65535.65535.65535");
				bindingRedirect.SetAttribute("newVersion", assembly.GetName().Version.ToString());

				webConfigDoc.Save(webConfigFile);
			}
		}

		/// <summary>
		/// Adds or updates the "GarlaZa" connection string using the SQL connection chosen in the
		/// wizard.
		/// </summary>
		private void AddConnectionString(XmlElement configElement, string installRoot)
		{
			SelectSQLAndIISStep sqlIISStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");

			XmlDocument doc = configElement.OwnerDocument;
			string storedDocLocation = null;

			// locate prev connectionStrings element
			XmlElement connectionStrings = (XmlElement)configElement.SelectSingleNode("child::connectionStrings");
			if (connectionStrings == null)
			{
				connectionStrings = doc.CreateElement("connectionStrings");
				
				// Placed after the first child, which keeps it behind a leading configSections
				// element. An empty configuration just gets it appended.
				if (configElement.FirstChild != null)
					configElement.InsertAfter(connectionStrings, configElement.FirstChild);
				else
					configElement.AppendChild(connectionStrings);
			}
			else
			{
				// GetAttribute returns an empty string when configSource is absent. The combined
				// path is then the site folder itself, which File.Exists reports as false, so the
				// inline element is edited.
				string sourceFile = connectionStrings.GetAttribute("configSource");
				if (File.Exists(Path.Combine(installRoot, sourceFile)))
				{
					storedDocLocation = Path.Combine(installRoot, sourceFile);
					XmlDataDocument docFromFile = LoadXmlDataDocumentFromFile(storedDocLocation);
					// If the external file has no connectionStrings root, the inline element in
					// Web.config is used instead.
					XmlElement storedConnectionStrings = (XmlElement)docFromFile.SelectSingleNode("/connectionStrings");
					if (storedConnectionStrings != null)
					{
						connectionStrings = storedConnectionStrings;
						// doc is switched as well, because a node must be created by the document
						// it is added to.
						doc = docFromFile;
					}
				}
			}

			// Upsert by name: an existing "GarlaZa" entry is reused and all three attributes are
			// overwritten.
			XmlElement addElement = (XmlElement)connectionStrings.SelectSingleNode("child::add[@name='GarlaZa']");

			if (addElement == null)
			{
				addElement = doc.CreateElement("add");
				connectionStrings.AppendChild(addElement);
			}

			addElement.SetAttribute("name", "GarlaZa");
			addElement.SetAttribute("providerName", "System.Data.SqlClient");
			addElement.SetAttribute("connectionString", sqlIISStep.SqlConnectionString);

			if (storedDocLocation != null)
			{
				// The external file is saved here. The main Web.config is saved later by
				// ExecuteInstall.
				doc.Save(storedDocLocation);
			}
		}

		/// <summary>
		/// Sets validateRequest to false on system.web/pages, overwriting any value already there.
		/// Nothing happens without system.web.
		/// </summary>
		private void ConfigurePages(XmlElement configElement, XmlDataDocument doc)
		{
			// configuration/system.web/pages
			XmlElement systemWebEl = (XmlElement)configElement.SelectSingleNode("child::system.web");

			if (systemWebEl != null)
			{
				XmlElement pagesEl = (XmlElement)systemWebEl.SelectSingleNode("child::pages");
				if (pagesEl == null)
				{
					Debug.LogInfo("Created a new 'pages' element under system.web.");
					pagesEl = doc.CreateElement("pages");
					systemWebEl.AppendChild(pagesEl);
				}
				Debug.LogInfo("Setting validateRequest=false in system.web's 'pages' element.");
				pagesEl.SetAttribute("validateRequest", "false");
			}
		}

		/// <summary>
		/// Registers the ASP.NET AJAX pieces: handler entries, the compilation assembly, the
		/// ScriptModule module and the asp tag prefix for page controls.
		/// </summary>
		private void ConfigureSystemWebExtensions(XmlElement configElement, XmlDataDocument doc)
		{
			// Puts a remove for *.asmx at the top of httpHandlers. The duplicate check looks for
			// an add with this path, not a remove. On a first run, the remove is prepended and the
			// next call appends the add. On later runs, that add is found and neither element is
			// written again.
			ConfigureHttpHandler(configElement, doc, false, "*", "*.asmx", null, null, true);
			ConfigureHttpHandler(configElement, doc, true, "*", "*.asmx", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", false, false);
			ConfigureHttpHandler(configElement, doc, true, "*", "*_AppService.axd", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", false, false);
			ConfigureHttpHandler(configElement, doc, true, "GET,HEAD", "ScriptResource.axd", "System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", false, false);

			// Adds the System.Web.Extensions assembly once, matched on the full assembly string.
			ConfigureCompilationAssembly(configElement, doc, "System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");

			ConfigureHttpModule(configElement, doc, "ScriptModule", "System.Web.Handlers.ScriptModule, System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");

			XmlElement systemWeb = (XmlElement)configElement.SelectSingleNode("child::system.web");
			if (systemWeb != null)
			{
				// ConfigurePages may create pages too. Whichever runs first creates it, and the
				// other reuses it.
				XmlElement pages = (XmlElement)systemWeb.SelectSingleNode("child::pages");

				if (pages == null)
				{
					Debug.LogInfo("Created a new 'pages' element under system.web.");
					pages = doc.CreateElement("pages");
					systemWeb.AppendChild(pages);
				}

				// ajax/system.web.extensions/controls/asp:add(tagPrefix="asp" namespace="System.Web.UI" assembly="System.Web.Extensions..")
				XmlElement controls = (XmlElement)pages.SelectSingleNode("child::controls");
				if (controls == null)
				{
					controls = doc.CreateElement("controls");
					pages.AppendChild(controls);
				}

				// Matched on all three attributes, so an entry that differs in any of them leads
				// to a second add.
				XmlElement aspAdd = (XmlElement)controls.SelectSingleNode("child::add[@tagPrefix='asp' and @namespace='System.Web.UI' and @assembly='System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35']");
				if (aspAdd == null)
				{
					aspAdd = doc.CreateElement("add");
					aspAdd.SetAttribute("tagPrefix", "asp");
					aspAdd.SetAttribute("namespace", "System.Web.UI");
					aspAdd.SetAttribute("assembly", "System.Web.Extensions, Version=1.0.61025.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
					controls.AppendChild(aspAdd);
				}
			}
		}

		/// <summary>
		/// Adds a location with one authorization rule when none has this path. allow=false denies
		/// ? (anonymous users), and allow=true allows * (everyone). An existing location is left as
		/// it is, whatever rules it holds.
		/// </summary>
		private void ConfigureAdminLocation(XmlElement configElement, XmlDataDocument doc, string path, bool allow)
		{
			XmlElement location = (XmlElement)configElement.SelectSingleNode(String.Format("child::location[@path='{0}']", path));

			if (location == null)
			{
				location = doc.CreateElement("location");
				location.SetAttribute("path", path);

				XmlElement systemWeb = doc.CreateElement("system.web");

				XmlElement authorization = doc.CreateElement("authorization");
				systemWeb.AppendChild(authorization);

				if (allow)
				{
					XmlElement allowUsers = doc.CreateElement("allow");
					allowUsers.SetAttribute("users", "*");
					authorization.AppendChild(allowUsers);
				}
				else
				{
					XmlElement denyUsers = doc.CreateElement("deny");
					denyUsers.SetAttribute("users", "?");
					authorization.AppendChild(denyUsers);
				}

				location.AppendChild(systemWeb);

				configElement.AppendChild(location);
			}
		}

		/// <summary>
		/// Creates compilation and assemblies if needed, and adds the assembly once, matched on the
		/// exact full assembly string.
		/// </summary>
		private void ConfigureCompilationAssembly(XmlElement configElement, XmlDataDocument doc, string assembly)
		{
			XmlElement systemWeb = (XmlElement)configElement.SelectSingleNode("child::system.web");
			if (systemWeb != null)
			{
				XmlElement compilation = (XmlElement)systemWeb.SelectSingleNode("child::compilation");
				if (compilation == null)
				{
					compilation = doc.CreateElement("compilation");
					systemWeb.AppendChild(compilation);
				}

				// system.web/compilation/assemblies
				XmlElement assemblies = (XmlElement)compilation.SelectSingleNode("child::assemblies");
				if (assemblies == null)
				{
					assemblies = doc.CreateElement("assemblies");
					compilation.AppendChild(assemblies);
				}

				// configuration/system.web/compilation/assemblies/add[assembly='System.Web.Extensions...']
				XmlElement assemblyAdd = (XmlElement)assemblies.SelectSingleNode(string.Format("child::add[@assembly='{0}']", assembly));
				if (assemblyAdd == null)
				{
					assemblyAdd = doc.CreateElement("add");
					assemblyAdd.SetAttribute("assembly", assembly);
					assemblies.AppendChild(assemblyAdd);
				}
			}
		}

		/// <summary>
		/// The duplicate check is by type only. An entry with the same name but another type gets a
		/// second add beside it.
		/// </summary>
		private void ConfigureHttpModule(XmlElement configElement, XmlDataDocument doc, string name, string type)
		{
			XmlElement systemWeb = (XmlElement)configElement.SelectSingleNode("child::system.web");
			if (systemWeb != null)
			{
				bool found = false;
				XmlElement httpModules = (XmlElement)systemWeb.SelectSingleNode("child::httpModules");

				if (httpModules != null)
				{
					found = (httpModules.SelectSingleNode(string.Format("child::add[@type='{0}']", type)) != null);
				}
				else
				{
					// A newly created httpModules is appended at the end of system.web.
					httpModules = doc.CreateElement("httpModules");
					systemWeb.AppendChild(httpModules);
				}

				if (!found)
				{
					XmlElement add = doc.CreateElement("add");
					add.SetAttribute("name", name);
					add.SetAttribute("type", type);
					httpModules.AppendChild(add);
				}
			}
		}

		/// <summary>
		/// add chooses between an add and a remove element. type and validate are written only when
		/// given, and prepend puts the entry first instead of last. The existing-entry check looks
		/// only at add elements with the same path, whichever element is being written.
		/// </summary>
		private void ConfigureHttpHandler(XmlElement configElement, XmlDataDocument doc, bool add, string verb, string path, string type, bool? validate, bool prepend)
		{
			XmlElement systemWeb = (XmlElement)configElement.SelectSingleNode("child::system.web");
			if (systemWeb != null)
			{
				bool found = false;
				XmlElement httpHandlers = (XmlElement)systemWeb.SelectSingleNode("child::httpHandlers");

				if (httpHandlers != null)
				{
					// Any add with this path counts, whatever its verb or type.
					found = (httpHandlers.SelectSingleNode(string.Format("child::add[@path='{0}']", path)) != null);
				}
				else
				{
					httpHandlers = doc.CreateElement("httpHandlers");
					systemWeb.AppendChild(httpHandlers);
				}

				if (!found)
				{
					XmlElement addElement = doc.CreateElement(add ? "add" : "remove");
					addElement.SetAttribute("verb", verb);
					addElement.SetAttribute("path", path);
					if (type != null)
					{
						addElement.SetAttribute("type", type);
					}
					if (validate != null)
					{
						// The nullable flag lets callers leave validate out entirely by passing
						// null.
						addElement.SetAttribute("validate", (bool)validate ? "true" : "false");
					}
					if (prepend)
					{
						httpHandlers.PrependChild(addElement);
					}
					else
					{
						httpHandlers.AppendChild(addElement);
					}
				}
			}
		}

		/// <summary>
		/// Adds Forms authentication and an allow-all authorization only where each is missing.
		/// Existing elements keep their settings, including another authentication mode.
		/// </summary>
		private void AddFormsAuth(XmlElement configElement, XmlDataDocument doc)
		{
			XmlElement systemWeb = (XmlElement)configElement.SelectSingleNode("child::system.web");
			if (systemWeb != null)
			{
				XmlElement authentication = (XmlElement)systemWeb.SelectSingleNode("child::authentication");
				XmlElement authorization = (XmlElement)systemWeb.SelectSingleNode("child::authorization");

				if (authentication == null)
				{
					authentication = doc.CreateElement("authentication");
					// Both new elements are prepended. When both are created, authorization ends
					// up first, then authentication, then the older children.
					systemWeb.PrependChild(authentication);
					authentication.SetAttribute("mode", "Forms");

					XmlElement forms = doc.CreateElement("forms");
					forms.SetAttribute("name", "AuthCookie");
					forms.SetAttribute("loginUrl", "~/Torletia/Admin/Login.aspx");
					forms.SetAttribute("protection", "All");
					// The timeout is in minutes, as forms authentication reads it. The cookie path
					// limits the cookie to the admin area.
					forms.SetAttribute("timeout", "30");
					forms.SetAttribute("path", "/Torletia/Admin");
					authentication.AppendChild(forms);
				}

				if (authorization == null)
				{
					authorization = doc.CreateElement("authorization");
					systemWeb.PrependChild(authorization);

					XmlElement allow = doc.CreateElement("allow");
					allow.SetAttribute("users", "*");
					authorization.AppendChild(allow);
				}
			}
		}

		/// <summary>
		/// Chooses the default providers from the main step, then makes sure the role and
		/// membership provider entries exist under system.web. Nothing is written without
		/// system.web.
		/// </summary>
		private void AddMembershipProviders(XmlElement configElement, XmlDataDocument doc)
		{
			MainStep mainStep = (MainStep)Wizard.GetStep("rfc_main");
			string membershipProviderName = null;
			string roleProviderName = null;
			if (mainStep.MembershipAndRoleProvider == "RFC Integration Provider")
			{
				membershipProviderName = "GarlaZaIntegrationMembershipProvider";
				// In integration mode, the default role provider is the one the user picked to
				// replicate, not the GarlaZa one added below.
				roleProviderName = mainStep.ReplicateRoleProvider;
			}
			else
			{
				membershipProviderName = "GarlaZaMembershipProvider";
				roleProviderName = "GarlaZaRoleProvider";
			}

			XmlElement systemWeb = (XmlElement)configElement.SelectSingleNode("child::system.web");
			if (systemWeb != null)
			{
				// RoleProvider
				XmlElement roleManager = (XmlElement)systemWeb.SelectSingleNode("child::roleManager");
				if (roleManager == null)
				{
					Debug.LogInfo("Created a new 'roleManager' element under system.web.");
					roleManager = doc.CreateElement("roleManager");
					roleManager.SetAttribute("enabled", "true");
					roleManager.SetAttribute("defaultProvider", roleProviderName);
					roleManager.SetAttribute("cacheRolesInCookie", "true");
					systemWeb.AppendChild(roleManager);
				}
				else
				{
					// Existing roleManager attributes are overwritten, so the defaults follow the
					// current wizard choices.
					roleManager.SetAttribute("enabled", "true");
					roleManager.SetAttribute("defaultProvider", roleProviderName);
					roleManager.SetAttribute("cacheRolesInCookie", "true");
				}

				XmlElement roleProviders = (XmlElement)roleManager.SelectSingleNode("child::providers");
				if (roleProviders == null)
				{
					Debug.LogInfo("Created a new 'providers' element under system.web/roleManager.");
					roleProviders = doc.CreateElement("providers");
					roleManager.AppendChild(roleProviders);

					// clear is written only into a newly created providers element, as its first
					// child, so inherited providers are dropped. An existing providers element
					// keeps its contents.
					XmlElement roleProvidersClear = doc.CreateElement("clear");
					roleProviders.AppendChild(roleProvidersClear);
				}

				// Entries are matched by type, and the name is set only when an entry is created.
				XmlElement roleProvider = (XmlElement)roleProviders.SelectSingleNode("child::add[@type='GarlaZa.Core.Web.Authorization.RoleProvider, GarlaZa.Core.Web.Authorization']");
				if (roleProvider == null)
				{
					roleProvider = doc.CreateElement("add");
					roleProvider.SetAttribute("name", "GarlaZaRoleProvider");
					roleProvider.SetAttribute("applicationName", "GarlaZaApplication");
					roleProvider.SetAttribute("type", "GarlaZa.Core.Web.Authorization.RoleProvider, GarlaZa.Core.Web.Authorization");
					roleProviders.AppendChild(roleProvider);
				}

				XmlElement membership = (XmlElement)systemWeb.SelectSingleNode("child::membership");
				if (membership == null)
				{
					Debug.LogInfo("Created a new 'membership' element under system.web.");
					membership = doc.CreateElement("membership");
					membership.SetAttribute("defaultProvider", membershipProviderName);
					membership.SetAttribute("userIsOnlineTimeWindow", "20");
					systemWeb.AppendChild(membership);
				}
				else
				{
					// As with roleManager, an existing membership element gets its default
					// provider and online window replaced.
					membership.SetAttribute("defaultProvider", membershipProviderName);
					membership.SetAttribute("userIsOnlineTimeWindow", "20");
				}

				XmlElement membershipProviders = (XmlElement)membership.SelectSingleNode("child::providers");
				if (membershipProviders == null)
				{
					Debug.LogInfo("Created a new 'providers' element under system.web/membership.");
					membershipProviders = doc.CreateElement("providers");
					membership.AppendChild(membershipProviders);

					XmlElement membershipProvidersClear = doc.CreateElement("clear");
					membershipProviders.AppendChild(membershipProvidersClear);
				}

				// The GarlaZa membership entry is added in both modes, so the default named above
				// always has a matching entry.
				XmlElement membershipProvider = (XmlElement)membershipProviders.SelectSingleNode("child::add[@type='GarlaZa.Core.Web.Authorization.MembershipProvider, GarlaZa.Core.Web.Authorization']");
				if (membershipProvider == null)
				{
					membershipProvider = doc.CreateElement("add");
					membershipProvider.SetAttribute("name", "GarlaZaMembershipProvider");
					membershipProvider.SetAttribute("applicationName", "GarlaZaApplication");
					membershipProvider.SetAttribute("type", "GarlaZa.Core.Web.Authorization.MembershipProvider, GarlaZa.Core.Web.Authorization");
					membershipProviders.AppendChild(membershipProvider);
				}

				// The integration entry is also added in both modes. Only its provider attribute
				// depends on the chosen mode.
				XmlElement integrationMembershipProvider = (XmlElement)membershipProviders.SelectSingleNode("child::add[@type='GarlaZa.Core.Web.Authorization.IntegrationMembershipProvider, GarlaZa.Core.Web.Authorization']");
				if (integrationMembershipProvider == null)
				{
					integrationMembershipProvider = doc.CreateElement("add");
					integrationMembershipProvider.SetAttribute("name", "GarlaZaIntegrationMembershipProvider");
					integrationMembershipProvider.SetAttribute("applicationName", "GarlaZaApplication");
					integrationMembershipProvider.SetAttribute("type", "GarlaZa.Core.Web.Authorization.IntegrationMembershipProvider, GarlaZa.Core.Web.Authorization");
					// Integration mode points it at the membership provider being replicated.
					// Otherwise a fixed name is written.
					if (mainStep.MembershipAndRoleProvider == "RFC Integration Provider")
					{
						integrationMembershipProvider.SetAttribute("provider", mainStep.ReplicateMembershipProvider);
					}
					else
					{
						integrationMembershipProvider.SetAttribute("provider", "underlyingMembershipProvider");
					}
					integrationMembershipProvider.SetAttribute("roleToSynchronize1", "Everyone");
					membershipProviders.AppendChild(integrationMembershipProvider);
				}
				else if (membershipProvider.GetAttribute("name") == "GarlaZaRoleProvider")
				{
					// Handle installation fallback to GarlaZaRoleProvider collission
					membershipProvider.SetAttribute("name", "GarlaZaMembershipProvider");
				}
			}
		}

		/// <summary>
		/// Adds EPiServer 4.6x security settings: the Security section declaration, the
		/// authentication provider list, and an appSettings flag. Existing elements are reused.
		/// </summary>
		private void AddEPiServer46x(XmlElement configElement, XmlDataDocument doc)
		{
			// Create needed sections under configSections.sectionGroup[episerver]
			XmlElement configSections = (XmlElement)configElement.SelectSingleNode("child::configSections");
			if (configSections == null)
			{
				configSections = doc.CreateElement("configSections");
				// Prepended, as configSections must be the first child of configuration.
				configElement.PrependChild(configSections);
			}

			XmlElement episerverSectionGroup = (XmlElement)configSections.SelectSingleNode("child::sectionGroup[@name='episerver']");
			if (episerverSectionGroup == null)
			{
				episerverSectionGroup = doc.CreateElement("sectionGroup");
				episerverSectionGroup.SetAttribute("name", "episerver");
				configSections.AppendChild(episerverSectionGroup);
			}

			XmlElement securitySection = (XmlElement)episerverSectionGroup.SelectSingleNode("child::section[@name='Security']");
			if (securitySection == null)
			{
				securitySection = doc.CreateElement("section");
				securitySection.SetAttribute("name", "Security");
				securitySection.SetAttribute("allowDefinition", "MachineToApplication");
				securitySection.SetAttribute("allowLocation", "false");
				securitySection.SetAttribute("type", "EPiServer.Security.SecurityConfigurationHandler,EPiServer");
				episerverSectionGroup.AppendChild(securitySection);
			}

			// Add authentication methods under episerver[Security]
			XmlElement episerver = (XmlElement)configElement.SelectSingleNode("child::episerver");
			if (episerver == null)
			{
				episerver = doc.CreateElement("episerver");
				configElement.AppendChild(episerver);
			}

			XmlElement episerver46xSecurity = (XmlElement)episerver.SelectSingleNode("child::Security");
			if (episerver46xSecurity == null)
			{
				episerver46xSecurity = doc.CreateElement("Security");
				episerver.AppendChild(episerver46xSecurity);
			}

			/*
			<authenticationProvider type="EPiServer.Security.CacheAuthenticationProvider, EPiServer" method="CacheAuthentication" />
			<authenticationProvider type="EPiServer.Security.WindowsAuthenticationProvider, EPiServer" method="WindowsAuthentication" />
			<authenticationProvider type="EPiServer.Security.DatabaseAuthenticationProvider, EPiServer" method="DatabaseAuthentication" />
			*/
			XmlElement episerverSecurityCache = (XmlElement)episerver46xSecurity.SelectSingleNode("child::authenticationProvider[@type='EPiServer.Security.CacheAuthenticationProvider, EPiServer']");
			// Each provider is looked up by its type before any is added, so the later inserts do
			// not affect these lookups.
			XmlElement episerverSecurityWebAdmin = (XmlElement)episerver46xSecurity.SelectSingleNode("child::authenticationProvider[@type='GarlaZa.Security.EPiServer.GarlaZaAuthenticationProvider, GarlaZa.Security.EPiServer']");
			XmlElement episerverSecurityWindows = (XmlElement)episerver46xSecurity.SelectSingleNode("child::authenticationProvider[@type='EPiServer.Security.WindowsAuthenticationProvider, EPiServer']");
			XmlElement episerverSecurityDatabase = (XmlElement)episerver46xSecurity.SelectSingleNode("child::authenticationProvider[@type='EPiServer.Security.DatabaseAuthenticationProvider, EPiServer']");

			if (episerverSecurityCache == null)
			{
				episerverSecurityCache = doc.CreateElement("authenticationProvider");
				episerverSecurityCache.SetAttribute("type", "EPiServer.Security.CacheAuthenticationProvider, EPiServer");
				episerverSecurityCache.SetAttribute("method", "CacheAuthentication");
				// The cache provider is prepended and the rest appended, so a fresh list runs
				// cache, GarlaZa, Windows, Database. Entries already there keep their places.
				episerver46xSecurity.PrependChild(episerverSecurityCache);
			}

			if (episerverSecurityWebAdmin == null)
			{
				episerverSecurityWebAdmin = doc.CreateElement("authenticationProvider");
				episerverSecurityWebAdmin.SetAttribute("type", "GarlaZa.Security.EPiServer.GarlaZaAuthenticationProvider, GarlaZa.Security.EPiServer");
				episerverSecurityWebAdmin.SetAttribute("method", "GarlaZaAuthentication");
				episerver46xSecurity.AppendChild(episerverSecurityWebAdmin);
			}

			if (episerverSecurityWindows == null)
			{
				episerverSecurityWindows = doc.CreateElement("authenticationProvider");
				episerverSecurityWindows.SetAttribute("type", "EPiServer.Security.WindowsAuthenticationProvider, EPiServer");
				episerverSecurityWindows.SetAttribute("method", "WindowsAuthentication");
				episerver46xSecurity.AppendChild(episerverSecurityWindows);
			}

			if (episerverSecurityDatabase == null)
			{
				episerverSecurityDatabase = doc.CreateElement("authenticationProvider");
				episerverSecurityDatabase.SetAttribute("type", "EPiServer.Security.DatabaseAuthenticationProvider, EPiServer");
				episerverSecurityDatabase.SetAttribute("method", "DatabaseAuthentication");
				episerver46xSecurity.AppendChild(episerverSecurityDatabase);
			}

			// Enable alternate files in EPiServers content provider
			XmlElement appSettings = (XmlElement)configElement.SelectSingleNode("child::appSettings");
			if (appSettings == null)
			{
				appSettings = doc.CreateElement("appSettings");
				configElement.AppendChild(appSettings);
			}

			XmlElement epfEnableAlternateFiles = (XmlElement)appSettings.SelectSingleNode("child::add[@key='EPfEnableAlternateFiles']");
			if (epfEnableAlternateFiles == null)
			{
				epfEnableAlternateFiles = doc.CreateElement("add");
				appSettings.AppendChild(epfEnableAlternateFiles);
			}

			// Key and value are set on every call, so an existing entry is forced to true.
			epfEnableAlternateFiles.SetAttribute("key", "EPfEnableAlternateFiles");
			epfEnableAlternateFiles.SetAttribute("value", "true");
		}

		/// <summary>
		/// /configuration/configSections/sectionGroup[@name='episerver']/section[@name='securityProvider']
		/// /configuration/configSections/sectionGroup[@name='episerver']/section[@name='personalizedDataProvider']
		/// /configuration/episerver/securityProvider/provider[@type='GarlaZa.Security.EPiServer.GarlaZaSidProvider, GarlaZa.Security.EPiServer']
		///		/customSettings
		/// /configuration/episerver/personalizedDataProvider/provider[@type='GarlaZa.Security.EPiServer.GarlaZaPersonalizedDataProvider, GarlaZa.Security.EPiServer']
		///		/customSettings
		/// </summary>
		private bool AddEPiServer461SidProvider(XmlElement configElement, XmlDataDocument doc)
		{
			// the configSections part
			XmlElement configSections = (XmlElement)configElement.SelectSingleNode("child::configSections");
			if (configSections == null)
			{
				configSections = doc.CreateElement("configSections");
				// Prepended for the same reason as in ConfigureConfigSection.
				configElement.PrependChild(configSections);
			}

			XmlElement episerverSectionGroup = (XmlElement)configSections.SelectSingleNode("child::sectionGroup[@name='episerver']");
			if (episerverSectionGroup == null)
			{
				episerverSectionGroup = doc.CreateElement("sectionGroup");
				episerverSectionGroup.SetAttribute("name", "episerver");
				configSections.AppendChild(episerverSectionGroup);
			}

			// section securityProvider
			XmlElement securityProviderSection = (XmlElement)episerverSectionGroup.SelectSingleNode("child::section[@name='securityProvider']");
			XmlElement personalizedDataProviderSection = (XmlElement)episerverSectionGroup.SelectSingleNode("child::section[@name='personalizedDataProvider']");

			// Returns true only when the securityProvider section was not declared and the GarlaZa
			// entries have been written. When it is declared, the method returns false or throws
			// before any of the personalization entries below.
			if (securityProviderSection == null)
			{
				securityProviderSection = doc.CreateElement("section");
				securityProviderSection.SetAttribute("name", "securityProvider");
				securityProviderSection.SetAttribute("allowDefinition", "MachineToApplication");
				securityProviderSection.SetAttribute("allowLocation", "false");
				securityProviderSection.SetAttribute("type", "EPiServer.Security.SidProviderConfigurationHandler,EPiServer");
				episerverSectionGroup.AppendChild(securityProviderSection);
			}
			else
			{
				// Only the first provider under securityProvider is compared.
				XmlElement currentSidProvider =
					(XmlElement)doc.SelectSingleNode("/configuration/episerver/securityProvider/provider");

				if (currentSidProvider != null && currentSidProvider.GetAttribute("type") == "GarlaZa.Security.EPiServer.GarlaZaSidProvider, GarlaZa.Security.EPiServer")
				{
					// Already installed
					return false;
				}

				DialogResult result =
					MessageBox.Show(
						"Setup has detected the presence of an EPiServer SidProvider in Web.config.\r\nSetup will not install its own SidProvider resulting in Torletia users ending up in EPiServer's database table tblSid on login, which may decrease EPiServer performance.\r\nDo you want to continue anyway? If you are unsure click Cancel and then contact Torletia Support.",
						"SidProvider Already Defined", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

				// OK goes on without the GarlaZa SidProvider. Cancel aborts setup.
				if (result == DialogResult.OK)
				{
					return false;
				}

				throw new ApplicationException("Installation was aborted by the user.");
			}
		// section personalizedDataProvider
		if (personalizedDataProviderSection == null)
		{
			// Declared only when absent; an existing declaration is kept.
			personalizedDataProviderSection = doc.CreateElement("section");
				personalizedDataProviderSection.SetAttribute("name", "personalizedDataProvider");
				personalizedDataProviderSection.SetAttribute("allowDefinition", "MachineToApplication");
				personalizedDataProviderSection.SetAttribute("allowLocation", "false");
			personalizedDataProviderSection.SetAttribute("type", "EPiServer.Personalization.PersonalizedDataProviderConfigurationHandler,EPiServer");
			episerverSectionGroup.AppendChild(personalizedDataProviderSection);
		}

			// The episerver section - content
			XmlElement episerver = (XmlElement)configElement.SelectSingleNode("child::episerver");
			if (episerver == null)
			{
				episerver = doc.CreateElement("episerver");
				configElement.AppendChild(episerver);
			}

			XmlElement securityProvider = (XmlElement)episerver.SelectSingleNode("child::securityProvider");
			if (securityProvider == null)
			{
				securityProvider = doc.CreateElement("securityProvider");
				episerver.AppendChild(securityProvider);
			}

			// An existing provider of any type is left in place, and no customSettings are added
			// to it.
			XmlElement epiSecurityProvider = (XmlElement)securityProvider.SelectSingleNode("child::provider");
			if (epiSecurityProvider == null)
			{
				epiSecurityProvider = doc.CreateElement("provider");
				epiSecurityProvider.SetAttribute("type", "GarlaZa.Security.EPiServer.GarlaZaSidProvider, GarlaZa.Security.EPiServer");
				XmlElement customSettings = doc.CreateElement("customSettings");
				epiSecurityProvider.AppendChild(customSettings);
				securityProvider.AppendChild(epiSecurityProvider);
			}

			// personalizedDataProvider
			XmlElement personalizedDataProvider = (XmlElement)episerver.SelectSingleNode("child::personalizedDataProvider");
			if (personalizedDataProvider == null)
			{
				personalizedDataProvider = doc.CreateElement("personalizedDataProvider");
				episerver.AppendChild(personalizedDataProvider);
			}

			// Same rule as for securityProvider: the first existing provider stays.
			XmlElement episerverPersonalizedDataProvider = (XmlElement)personalizedDataProvider.SelectSingleNode("child::provider");
			if (episerverPersonalizedDataProvider == null)
			{
				episerverPersonalizedDataProvider = doc.CreateElement("provider");
				episerverPersonalizedDataProvider.SetAttribute("type", "GarlaZa.Security.EPiServer.GarlaZaPersonalizedDataProvider, GarlaZa.Security.EPiServer");
				XmlElement customSettings = doc.CreateElement("customSettings");
				episerverPersonalizedDataProvider.AppendChild(customSettings);
				personalizedDataProvider.AppendChild(episerverPersonalizedDataProvider);
			}

			return true;
		}

		/// <summary>
		/// Adds a browserCaps block to system.web, then the Mozilla, Safari and Konqueror cases.
		/// Each case is added only if no case with the same match pattern is already there.
		/// </summary>
		private void AddBrowserCaps(XmlElement configElement, XmlDataDocument doc)
		{
			XmlElement systemWeb = (XmlElement)configElement.SelectSingleNode("child::system.web");
			XmlElement browserCaps = null;
			if (systemWeb != null)
			{
				browserCaps = (XmlElement)systemWeb.SelectSingleNode("child::browserCaps");
			}

			if (browserCaps == null)
			{
				browserCaps = doc.CreateElement("browserCaps");
				systemWeb.AppendChild(browserCaps);
			}

			// <case match="^Mozilla/5\.0 \([^)]*\) (Gecko/[-\d]+)? (?'type'[^/\d]*)([\d]*)/(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'\w*)).*">
			AddMozillaBrowserCaps(browserCaps, doc);

			//<case match='AppleWebKit/(?'version'(?'major'\d)(?'minor'\d+)(?'letters'\w*))'>
			AddSafariBrowserCaps(browserCaps, doc);

			// <case match="Konqueror/(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'));\w*(?'platform'[^\)]*)">
			AddKonquerorBrowserCaps(browserCaps, doc);
		}

		private void AddMozillaBrowserCaps(XmlElement browserCapsElement, XmlDataDocument doc)
		{
			string mozillaMatch = @"^Mozilla/5\.0 \([^)]*\) (Gecko/[-\d]+)? (?'type'[^/\d]*)([\d]*)/(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'\w*)).*";
			// Trace on rv:1.8.1: major takes 1, minor takes .8 and letters takes nothing, so
			// version is 1.8.
			string mozillaVersionMatch = @"rv:(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'\w*))";
			string mozillaBetaMatch = @"^b";

			// The pattern holds single quotes, so the XPath literal is wrapped in double quotes.
			// The lookup compares the match text exactly.
			if (browserCapsElement.SelectSingleNode(@"child::case[@match=""" + mozillaMatch + @"""]") == null)
			{
				Debug.LogInfo(@"Adding browser caps for Mozilla");
				// <case match="^Mozilla/5\.0 \([^)]*\) (Gecko/[-\d]+)? (?'type'[^/\d]*)([\d]*)/(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'\w*)).*">
				//   browser=Gecko
				//   type=${type}
				//   frames=true
				//   tables=true
				//   cookies=true
				//   javascript=true
				//   javaapplets=true
				//   ecmascriptversion=1.5
				//   w3cdomversion=1.0
				//   css1=true
				//   css2=true
				//   xml=true
				//   tagwriter=System.Web.UI.HtmlTextWriter
				XmlElement caseNode = doc.CreateElement("case");
				caseNode.SetAttribute("match", mozillaMatch);
				// Setting InnerText replaces every child of the node, so the nested cases must be
				// appended only after it.
				caseNode.InnerText = Environment.NewLine + @"browser=Gecko" +
				                     Environment.NewLine + @"type=${type}" +
				                     Environment.NewLine + @"frames=true" +
				                     Environment.NewLine + @"tables=true" +
				                     Environment.NewLine + @"cookies=true" +
				                     Environment.NewLine + @"javascript=true" +
				                     Environment.NewLine + @"javaapplets=true" +
				                     Environment.NewLine + @"ecmascriptversion=1.5" +
				                     Environment.NewLine + @"w3cdomversion=1.0" +
				                     Environment.NewLine + @"css1=true" +
				                     Environment.NewLine + @"css2=true" +
				                     Environment.NewLine + @"xml=true" +
				                     Environment.NewLine + @"tagwriter=System.Web.UI.HtmlTextWriter" +
				                     Environment.NewLine;
				browserCapsElement.AppendChild(caseNode);

				//   <case match="rv:(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'\w*))">
				//     version=${version}
				//     majorversion=${major}
				//     minorversion=${minor}
				XmlElement caseChild = doc.CreateElement("case");
				caseChild.SetAttribute("match", mozillaVersionMatch);
				caseChild.InnerText = Environment.NewLine + @"version=${version}" +
				                      Environment.NewLine + @"majorversion=${major}" +
				                      Environment.NewLine + @"minorversion=${minor}" +
				                      Environment.NewLine;
				// Nested inside the outer case, so it is evaluated only for user agents the outer
				// pattern matched.
				caseNode.AppendChild(caseChild);

				//   <case match="^b">
				//     beta=true
				XmlElement beta = doc.CreateElement("case");
				beta.SetAttribute("match", mozillaBetaMatch);
				beta.InnerText = Environment.NewLine + "beta=true" + Environment.NewLine;
				// The beta case is also nested under the Mozilla case, after the version case.
				caseNode.AppendChild(beta);
			}
			else
			{
				Debug.LogInfo(@"Browser caps for Mozilla already present");
			}
		}

		private void AddSafariBrowserCaps(XmlElement browserCapsElement, XmlDataDocument doc)
		{
			//<case match='AppleWebKit/(?'version'(?'major'\d)(?'minor'\d+)(?'letters'\w*))'>
			string safariMatch = @"AppleWebKit/(?'version'(?'major'\d)(?'minor'\d+)(?'letters'\w*))";
			// Trace on AppleWebKit/312: major takes one digit, 3, and minor takes the rest, 12.
			// The outer case therefore writes minorversion as 0.12.
			string safariVersionMatch = @"AppleWebKit/(?'version'(?'major'\d)(?'minor'\d+)(?'letters'\w*))( \(KHTML, like Gecko\) )?(?'type'[^/\d]*)/.*$";

			if (browserCapsElement.SelectSingleNode(@"child::case[@match=""" + safariMatch + @"""]") == null)
			{
				Debug.LogInfo(@"Adding browser caps for Safari");
				// <case match="AppleWebKit/(?'version'(?'major'\d)(?'minor'\d+)(?'letters'\w*))">
				//   browser=AppleWebKit
				//   version=${version}
				//   majorversion=${major}
				//   minorversion=0.${minor}
				//   frames=true
				//   tables=true
				//   cookies=true
				//   javascript=true
				//   javaapplets=true
				//   ecmascriptversion=1.5
				//   w3cdomversion=1.0
				//   css1=true
				//   css2=true
				//   xml=true
				//   tagwriter=System.Web.UI.HtmlTextWriter
				XmlElement caseNode = doc.CreateElement("case");
				caseNode.SetAttribute("match", safariMatch);
				caseNode.InnerText = Environment.NewLine + @"browser=AppleWebKit" +
				                     Environment.NewLine + @"version=${version}" +
				                     Environment.NewLine + @"majorversion=${major}" +
				                     Environment.NewLine + @"minorversion=0.${minor}" +
				                     Environment.NewLine + @"frames=true" +
				                     Environment.NewLine + @"tables=true" +
				                     Environment.NewLine + @"cookies=true" +
				                     Environment.NewLine + @"javascript=true" +
				                     Environment.NewLine + @"javaapplets=true" +
				                     Environment.NewLine + @"ecmascriptversion=1.5" +
				                     Environment.NewLine + @"w3cdomversion=1.0" +
				                     Environment.NewLine + @"css1=true" +
				                     Environment.NewLine + @"css2=true" +
				                     Environment.NewLine + @"xml=true" +
				                     Environment.NewLine + @"tagwriter=System.Web.UI.HtmlTextWriter" +
				                     Environment.NewLine;
				browserCapsElement.AppendChild(caseNode);

				// A nested case that only supplies type, taken from the text after the WebKit
				// version.
				XmlElement caseChild = doc.CreateElement("case");
				caseChild.SetAttribute("match", safariVersionMatch);
				caseChild.InnerText = Environment.NewLine + @"type=${type}" +
				                      Environment.NewLine;
				caseNode.AppendChild(caseChild);
			}
			else
			{
				Debug.LogInfo(@"Browser caps for Safari already present");
			}
		}

		private void AddKonquerorBrowserCaps(XmlElement browserCapsElement, XmlDataDocument doc)
		{
			//<case match="Konqueror/(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'));\w*(?'platform'[^\)]*)">
			string konquerorMatch = @"Konqueror/(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'));\w*(?'platform'[^\)]*)";

			// The same exact-match check as for Mozilla and Safari, with no nested cases.
			if (browserCapsElement.SelectSingleNode(@"child::case[@match=""" + konquerorMatch + @"""]") == null)
			{
				Debug.LogInfo(@"Adding browser caps for Konqueror");
				//    <case match="Konqueror/(?'version'(?'major'\d+)(?'minor'\.\d+)(?'letters'));\w*(?'platform'[^\)]*)">
				//      browser=Konqueror
				//      version=${version}
				//      majorversion=${major}
				//      minorversion=${minor}
				//      platform=${platform}
				//      type=Konqueror
				//      frames=true
				//      tables=true
				//      cookies=true
				//      javascript=true
				//      javaapplets=true
				//      ecmascriptversion=1.5
				//      w3cdomversion=1.0
				//      css1=true
				//      css2=true
				//      xml=true
				//      tagwriter=System.Web.UI.HtmlTextWriter
				XmlElement caseNode = doc.CreateElement("case");
				caseNode.SetAttribute("match", konquerorMatch);
				caseNode.InnerText = Environment.NewLine + @"browser=Konqueror" +
				                     Environment.NewLine + @"version=${version}" +
				                     Environment.NewLine + @"majorversion=${major}" +
				                     Environment.NewLine + @"minorversion=${minor}" +
				                     Environment.NewLine + @"platform=${platform}" +
				                     Environment.NewLine + @"type=Konqueror" +
				                     Environment.NewLine + @"frames=true" +
				                     Environment.NewLine + @"tables=true" +
				                     Environment.NewLine + @"cookies=true" +
				                     Environment.NewLine + @"javascript=true" +
				                     Environment.NewLine + @"javaapplets=true" +
				                     Environment.NewLine + @"ecmascriptversion=1.5" +
				                     Environment.NewLine + @"w3cdomversion=1.0" +
				                     Environment.NewLine + @"css1=true" +
				                     Environment.NewLine + @"css2=true" +
				                     Environment.NewLine + @"xml=true" +
				                     Environment.NewLine + @"tagwriter=System.Web.UI.HtmlTextWriter" +
				                     Environment.NewLine;
				browserCapsElement.AppendChild(caseNode);
			}
			else
			{
				Debug.LogInfo(@"Browser caps for Konqueror already present");
			}
		}
		#endregion
	}
}
