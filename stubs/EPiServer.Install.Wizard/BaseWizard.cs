// Stand-in for the wizard framework's main form, which cannot be had. It shows the steps that the
// host adds, one at a time, then a finish page that lists the closer's overview and runs the
// closer inside a database transaction. It also provides the Windows parts that the closer reads.
namespace EPiServer.Install.Wizard
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlClient;
	using System.Drawing;
	using System.IO;
	using System.Windows.Forms;
	using EPiServer.Install.Wizard.Controls;
	using EPiServer.Install.Wizard.Steps;
	using Microsoft.Win32;

	public class BaseWizard : Form, IProgressForm
	{
		public enum StepDirection { Next, Back }

		private readonly List<string> stepNames = new List<string>();
		private readonly List<BaseStep> steps = new List<BaseStep>();
		private int currentIndex = -1;

		private readonly Label labelTitle = new Label();
		private readonly Label labelDescription = new Label();
		private readonly Panel panelSteps = new Panel();
		private readonly Panel panelFinish = new Panel();
		private readonly CheckedListBox listOverview = new CheckedListBox();
		private readonly ProgressBar progressBar = new ProgressBar();
		private readonly Label labelProgress = new Label();
		private readonly Button buttonInstall = new Button();
		private readonly Button buttonBack = new Button();
		private readonly Button buttonNext = new Button();
		private readonly Button buttonCancel = new Button();

		public BaseWizard()
		{
			Text = "Setup";
			ClientSize = new Size(520, 400);
			labelTitle.SetBounds(12, 8, 496, 20);
			labelTitle.Font = new Font(Font, FontStyle.Bold);
			labelDescription.SetBounds(12, 30, 496, 20);
			panelSteps.SetBounds(0, 56, 520, 300);
			panelFinish.SetBounds(0, 56, 520, 300);
			panelFinish.Visible = false;
			listOverview.SetBounds(40, 0, 440, 190);
			progressBar.SetBounds(40, 200, 440, 20);
			labelProgress.SetBounds(40, 224, 440, 20);
			buttonInstall.SetBounds(405, 252, 75, 23);
			buttonInstall.Text = "Install";
			buttonInstall.Click += new EventHandler(buttonInstall_Click);
			panelFinish.Controls.AddRange(new Control[] { listOverview, progressBar, labelProgress, buttonInstall });
			buttonBack.SetBounds(268, 366, 75, 23);
			buttonBack.Text = "< Back";
			buttonBack.Click += delegate { MoveBack(); };
			buttonNext.SetBounds(348, 366, 75, 23);
			buttonNext.Text = "Next >";
			buttonNext.Click += delegate { if (steps[currentIndex].RaiseValidateStep()) MoveNext(); };
			buttonCancel.SetBounds(433, 366, 75, 23);
			buttonCancel.Text = "Cancel";
			buttonCancel.Click += delegate { Close(); };
			Controls.AddRange(new Control[] { labelTitle, labelDescription, panelSteps, panelFinish, buttonBack, buttonNext, buttonCancel });
			ProvideWindowsParts();
		}

		/// <summary>The closer that the finish page runs.</summary>
		public CloserBase Closer { get; set; }

		/// <summary>The step on screen, or null on the finish page.</summary>
		public BaseStep CurrentStep
		{
			get { return currentIndex >= 0 && currentIndex < steps.Count ? steps[currentIndex] : null; }
		}

		public void AddStep(string name, BaseStep step)
		{
			step.Wizard = this;
			step.Dock = DockStyle.Fill;
			step.Visible = false;
			panelSteps.Controls.Add(step);
			stepNames.Add(name);
			steps.Add(step);
		}

		public BaseStep GetStep(string name)
		{
			int index = stepNames.IndexOf(name);
			return index < 0 ? null : steps[index];
		}

		public void MoveNext()
		{
			if (currentIndex < steps.Count)
				ShowStepAt(currentIndex + 1, StepDirection.Next);
		}

		public void MoveBack()
		{
			if (currentIndex > 0)
				ShowStepAt(currentIndex - 1, StepDirection.Back);
		}

		/// <summary>
		/// Opens the connection typed on the SQL page and runs the closer in one transaction, which
		/// is committed when the closer returns and rolled back when it throws.
		/// </summary>
		public void Install()
		{
			SelectSQLAndIISStep sqlStep = null;
			foreach (BaseStep step in steps)
				sqlStep = sqlStep ?? step as SelectSQLAndIISStep;

			using (SqlConnection connection = new SqlConnection(sqlStep.SqlConnectionString))
			{
				connection.Open();
				SqlTransaction transaction = connection.BeginTransaction();
				try
				{
					Closer.Execute(transaction, this);
					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
		}

		public void SetProgress(int percent)
		{
			SetProgress(percent, null);
		}

		public void SetProgress(int percent, string text)
		{
			progressBar.Value = Math.Max(0, Math.Min(100, percent));
			if (text != null)
				labelProgress.Text = text;
			panelFinish.Update();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			MoveNext();
		}

		private void ShowStepAt(int index, StepDirection direction)
		{
			currentIndex = index;
			for (int i = 0; i < steps.Count; i++)
				steps[i].Visible = i == index;
			panelSteps.Visible = index < steps.Count;
			panelFinish.Visible = index == steps.Count;
			buttonBack.Enabled = index > 0;
			buttonNext.Enabled = index < steps.Count;

			if (index == steps.Count)
			{
				labelTitle.Text = "Ready to Install";
				labelDescription.Text = "Setup will carry out the following";
				listOverview.Items.Clear();
				foreach (OverviewItem item in Closer.GetOverview())
					listOverview.Items.Add(item.Text, item.Flag);
				return;
			}

			labelTitle.Text = steps[index].StepTitle;
			labelDescription.Text = steps[index].StepDescription;
			steps[index].RaiseShowStep(direction);
		}

		private void buttonInstall_Click(object sender, EventArgs e)
		{
			buttonInstall.Enabled = buttonBack.Enabled = false;
			try
			{
				Install();
				SetProgress(100, "Setup finished.");
				MessageBox.Show("Setup finished successfully.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				Debug.LogError("Setup failed.", ex);
				SetProgress(0, "Setup failed.");
				MessageBox.Show("Setup failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				buttonInstall.Enabled = buttonBack.Enabled = true;
			}
		}

		/// <summary>
		/// What Windows would hold: the .NET Framework's InstallRoot with its event log message
		/// file (a blank placeholder in this program's folder), and the Application event log key.
		/// </summary>
		private static void ProvideWindowsParts()
		{
			string installRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Framework") + Path.DirectorySeparatorChar;
			string messageFile = Path.Combine(installRoot, Path.Combine("v2.0.50727", "EventLogMessages.dll"));
			Directory.CreateDirectory(Path.GetDirectoryName(messageFile));
			if (!File.Exists(messageFile))
				File.WriteAllBytes(messageFile, new byte[0]);

			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework"))
				key.SetValue("InstallRoot", installRoot);
			Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\EventLog\Application").Close();
		}
	}
}
