/*
 * A wizard page that collects the setup choices: install or upgrade, whether the database script
 * runs, which membership and role provider is used, and the names of the providers to replicate
 * members and roles from. The read-only properties read the controls each time they are called, so
 * they always give the user's latest choice and nothing is cached. InitializeComponent must run in
 * the constructor before any property is read, because every property reads a control field it
 * creates.
 */
namespace EPiServer.Install.ElraRo.Steps
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using EPiServer.Install.Wizard;

	/// <summary>
	/// Lets the user choose the action, whether the database script runs, and the membership and
	/// role provider
	/// </summary>
	public class MainStep : BaseStep
	{
		private GroupBox groupBoxAction;
		private RadioButton radioButtonInstall;
		private RadioButton radioButtonUpgrade;
		private CheckBox checkBoxRunDbScript;
		private GroupBox groupBoxProvider;
		private ComboBox comboBoxProvider;
		private Label labelReplicateMembershipProvider;
		private TextBox textBoxReplicateMembershipProvider;
		private Label labelReplicateRoleProvider;
		private TextBox textBoxReplicateRoleProvider;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Class constructor
		/// </summary>
		public MainStep()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Selected action
		/// </summary>
		public InstallationAction InstallationAction
		{
			// Upgrade only when its radio button is checked; any other state reads as Install, and
			// Install starts checked.
			get { return radioButtonUpgrade.Checked ? InstallationAction.Upgrade : InstallationAction.Install; }
		}

		/// <summary>
		/// Whether the tables and stored procedures are created or upgraded
		/// </summary>
		public bool RunDbScript
		{
			get { return checkBoxRunDbScript.Checked; }
		}

		/// <summary>
		/// Selected provider, as shown in the list
		/// </summary>
		public string MembershipAndRoleProvider
		{
			// DropDownList style allows only the two listed strings, and SelectedIndex 0 starts on
			// "RFC Provider", so the cast meets a string; with nothing selected it returns null.
			get { return (string)comboBoxProvider.SelectedItem; }
		}

		/// <summary>
		/// Name of the provider that members are replicated from
		/// </summary>
		public string ReplicateMembershipProvider
		{
			// Returned as typed, without trimming, and empty when left blank; it is read whichever
			// provider is selected.
			get { return textBoxReplicateMembershipProvider.Text; }
		}

		/// <summary>
		/// Name of the provider that roles are replicated from
		/// </summary>
		public string ReplicateRoleProvider
		{
			get { return textBoxReplicateRoleProvider.Text; }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.groupBoxAction = new System.Windows.Forms.GroupBox();
            this.radioButtonInstall = new System.Windows.Forms.RadioButton();
            this.radioButtonUpgrade = new System.Windows.Forms.RadioButton();
            this.checkBoxRunDbScript = new System.Windows.Forms.CheckBox();
            this.groupBoxProvider = new System.Windows.Forms.GroupBox();
            this.comboBoxProvider = new System.Windows.Forms.ComboBox();
            this.labelReplicateMembershipProvider = new System.Windows.Forms.Label();
            this.textBoxReplicateMembershipProvider = new System.Windows.Forms.TextBox();
            this.labelReplicateRoleProvider = new System.Windows.Forms.Label();
            this.textBoxReplicateRoleProvider = new System.Windows.Forms.TextBox();
            this.groupBoxAction.SuspendLayout();
            this.groupBoxProvider.SuspendLayout();
            this.SuspendLayout();
            // 
            // Description
            // 
            this.Description.Text = "Choose what setup does";
            // 
            // groupBoxAction
            // 
            this.groupBoxAction.Controls.Add(this.radioButtonInstall);
            this.groupBoxAction.Controls.Add(this.radioButtonUpgrade);
            this.groupBoxAction.Controls.Add(this.checkBoxRunDbScript);
            this.groupBoxAction.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxAction.Location = new System.Drawing.Point(40, 0);
            this.groupBoxAction.Name = "groupBoxAction";
            this.groupBoxAction.Size = new System.Drawing.Size(392, 96);
            this.groupBoxAction.TabIndex = 1;
            this.groupBoxAction.TabStop = false;
            this.groupBoxAction.Text = "Action";
            // 
            // radioButtonInstall
            // 
            this.radioButtonInstall.Checked = true;
            this.radioButtonInstall.Location = new System.Drawing.Point(8, 16);
            this.radioButtonInstall.Name = "radioButtonInstall";
            this.radioButtonInstall.Size = new System.Drawing.Size(376, 24);
            this.radioButtonInstall.TabIndex = 2;
            this.radioButtonInstall.TabStop = true;
            this.radioButtonInstall.Text = "Install";
            // 
            // radioButtonUpgrade
            // 
            this.radioButtonUpgrade.Location = new System.Drawing.Point(8, 40);
            this.radioButtonUpgrade.Name = "radioButtonUpgrade";
            this.radioButtonUpgrade.Size = new System.Drawing.Size(376, 24);
            this.radioButtonUpgrade.TabIndex = 3;
            this.radioButtonUpgrade.Text = "Upgrade";
            // 
            // checkBoxRunDbScript
            // 
            this.checkBoxRunDbScript.Checked = true;
            this.checkBoxRunDbScript.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxRunDbScript.Location = new System.Drawing.Point(8, 64);
            this.checkBoxRunDbScript.Name = "checkBoxRunDbScript";
            this.checkBoxRunDbScript.Size = new System.Drawing.Size(376, 24);
            this.checkBoxRunDbScript.TabIndex = 4;
            this.checkBoxRunDbScript.Text = "Create Tables and Stored Procedures";
            // 
            // groupBoxProvider
            // 
            this.groupBoxProvider.Controls.Add(this.comboBoxProvider);
            this.groupBoxProvider.Controls.Add(this.labelReplicateMembershipProvider);
            this.groupBoxProvider.Controls.Add(this.textBoxReplicateMembershipProvider);
            this.groupBoxProvider.Controls.Add(this.labelReplicateRoleProvider);
            this.groupBoxProvider.Controls.Add(this.textBoxReplicateRoleProvider);
            this.groupBoxProvider.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxProvider.Location = new System.Drawing.Point(40, 104);
            this.groupBoxProvider.Name = "groupBoxProvider";
            this.groupBoxProvider.Size = new System.Drawing.Size(392, 96);
            this.groupBoxProvider.TabIndex = 5;
            this.groupBoxProvider.TabStop = false;
            this.groupBoxProvider.Text = "Membership and Role Provider";
            // 
            // comboBoxProvider
            // 
            this.comboBoxProvider.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxProvider.Items.AddRange(new object[] {
            "RFC Provider",
            "RFC Integration Provider"});
            this.comboBoxProvider.Location = new System.Drawing.Point(8, 16);
            this.comboBoxProvider.Name = "comboBoxProvider";
            this.comboBoxProvider.Size = new System.Drawing.Size(376, 21);
            this.comboBoxProvider.TabIndex = 6;
            this.comboBoxProvider.SelectedIndex = 0;
            // 
            // labelReplicateMembershipProvider
            // 
            this.labelReplicateMembershipProvider.Location = new System.Drawing.Point(8, 40);
            this.labelReplicateMembershipProvider.Name = "labelReplicateMembershipProvider";
            this.labelReplicateMembershipProvider.Size = new System.Drawing.Size(160, 23);
            this.labelReplicateMembershipProvider.TabIndex = 7;
            this.labelReplicateMembershipProvider.Text = "Replicate Members from:";
            this.labelReplicateMembershipProvider.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // textBoxReplicateMembershipProvider
            // 
            this.textBoxReplicateMembershipProvider.Location = new System.Drawing.Point(168, 40);
            this.textBoxReplicateMembershipProvider.Name = "textBoxReplicateMembershipProvider";
            this.textBoxReplicateMembershipProvider.Size = new System.Drawing.Size(216, 20);
            this.textBoxReplicateMembershipProvider.TabIndex = 8;
            // 
            // labelReplicateRoleProvider
            // 
            this.labelReplicateRoleProvider.Location = new System.Drawing.Point(8, 64);
            this.labelReplicateRoleProvider.Name = "labelReplicateRoleProvider";
            this.labelReplicateRoleProvider.Size = new System.Drawing.Size(160, 23);
            this.labelReplicateRoleProvider.TabIndex = 9;
            this.labelReplicateRoleProvider.Text = "Replicate Roles from:";
            this.labelReplicateRoleProvider.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // textBoxReplicateRoleProvider
            // 
            this.textBoxReplicateRoleProvider.Location = new System.Drawing.Point(168, 64);
            this.textBoxReplicateRoleProvider.Name = "textBoxReplicateRoleProvider";
            this.textBoxReplicateRoleProvider.Size = new System.Drawing.Size(216, 20);
            this.textBoxReplicateRoleProvider.TabIndex = 10;
            // 
            // MainStep
            // 
            this.Controls.Add(this.groupBoxAction);
            this.Controls.Add(this.groupBoxProvider);
            this.Name = "MainStep";
            this.StepDescription = "Choose what setup does";
            this.StepTitle = "Installation Options";
            this.Controls.SetChildIndex(this.groupBoxAction, 0);
            this.Controls.SetChildIndex(this.groupBoxProvider, 0);
            this.Controls.SetChildIndex(this.Description, 0);
            this.groupBoxAction.ResumeLayout(false);
            this.groupBoxProvider.ResumeLayout(false);
            this.groupBoxProvider.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
	}
}
