namespace EPiServer.Install.ElraRo.Steps
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using EPiServer.Install.Wizard;
	
	/// <summary>
	/// Lets the user enter the administrator account that is created in the database
	/// </summary>
	public class SecurityStep : BaseStep
	{
		private GroupBox groupBoxAdminUser;
		private TextBox textBoxAdminPassword;
		private TextBox textBoxAdminUsername;
		private Label labelAdminPassword;
		private Label labelAdminUsername;
		private TextBox textBoxConfirmAdminPassword;
		private Label labelConfirmAdminPassword;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
	
		/// <summary>
		/// Class constructor
		/// </summary>
		public SecurityStep()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Selected admin username
		/// </summary>
		public string AdminUsername
		{
			// Returns the text exactly as typed, with no trimming.
			get { return textBoxAdminUsername.Text; }
		}

		/// <summary>
		/// Selected admin password
		/// </summary>
		public string AdminPassword
		{
			get { return textBoxAdminPassword.Text; }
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
            this.groupBoxAdminUser = new System.Windows.Forms.GroupBox();
            this.textBoxConfirmAdminPassword = new System.Windows.Forms.TextBox();
            this.labelConfirmAdminPassword = new System.Windows.Forms.Label();
            this.textBoxAdminPassword = new System.Windows.Forms.TextBox();
            this.textBoxAdminUsername = new System.Windows.Forms.TextBox();
            this.labelAdminPassword = new System.Windows.Forms.Label();
            this.labelAdminUsername = new System.Windows.Forms.Label();
            this.groupBoxAdminUser.SuspendLayout();
            this.SuspendLayout();
            // 
            // Description
            // 
            this.Description.Text = "Choose how you wish to configure the required components";
            // 
            // groupBoxAdminUser
            // 
            this.groupBoxAdminUser.Controls.Add(this.textBoxConfirmAdminPassword);
            this.groupBoxAdminUser.Controls.Add(this.labelConfirmAdminPassword);
            this.groupBoxAdminUser.Controls.Add(this.textBoxAdminPassword);
            this.groupBoxAdminUser.Controls.Add(this.textBoxAdminUsername);
            this.groupBoxAdminUser.Controls.Add(this.labelAdminPassword);
            this.groupBoxAdminUser.Controls.Add(this.labelAdminUsername);
            this.groupBoxAdminUser.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxAdminUser.Location = new System.Drawing.Point(40, 0);
            this.groupBoxAdminUser.Name = "groupBoxAdminUser";
            this.groupBoxAdminUser.Size = new System.Drawing.Size(392, 96);
            this.groupBoxAdminUser.TabIndex = 1;
            this.groupBoxAdminUser.TabStop = false;
            this.groupBoxAdminUser.Text = "Administrator User";
            // 
            // textBoxConfirmAdminPassword
            // 
            this.textBoxConfirmAdminPassword.Location = new System.Drawing.Point(112, 64);
            this.textBoxConfirmAdminPassword.Name = "textBoxConfirmAdminPassword";
            this.textBoxConfirmAdminPassword.PasswordChar = '●';
            this.textBoxConfirmAdminPassword.Size = new System.Drawing.Size(272, 20);
            this.textBoxConfirmAdminPassword.TabIndex = 10;
            // 
            // labelConfirmAdminPassword
            // 
            this.labelConfirmAdminPassword.Location = new System.Drawing.Point(8, 64);
            this.labelConfirmAdminPassword.Name = "labelConfirmAdminPassword";
            this.labelConfirmAdminPassword.Size = new System.Drawing.Size(104, 23);
            this.labelConfirmAdminPassword.TabIndex = 9;
            this.labelConfirmAdminPassword.Text = "Confirm Password:";
            this.labelConfirmAdminPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // textBoxAdminPassword
            // 
            this.textBoxAdminPassword.Location = new System.Drawing.Point(112, 40);
            this.textBoxAdminPassword.Name = "textBoxAdminPassword";
            this.textBoxAdminPassword.PasswordChar = '●';
            this.textBoxAdminPassword.Size = new System.Drawing.Size(272, 20);
            this.textBoxAdminPassword.TabIndex = 7;
            // 
            // textBoxAdminUsername
            // 
            this.textBoxAdminUsername.Location = new System.Drawing.Point(112, 16);
            this.textBoxAdminUsername.Name = "textBoxAdminUsername";
            this.textBoxAdminUsername.Size = new System.Drawing.Size(272, 20);
            this.textBoxAdminUsername.TabIndex = 6;
            // 
            // labelAdminPassword
            // 
            this.labelAdminPassword.Location = new System.Drawing.Point(8, 40);
            this.labelAdminPassword.Name = "labelAdminPassword";
            this.labelAdminPassword.Size = new System.Drawing.Size(104, 23);
            this.labelAdminPassword.TabIndex = 5;
            this.labelAdminPassword.Text = "Password:";
            this.labelAdminPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelAdminUsername
            // 
            this.labelAdminUsername.Location = new System.Drawing.Point(8, 16);
            this.labelAdminUsername.Name = "labelAdminUsername";
            this.labelAdminUsername.Size = new System.Drawing.Size(104, 23);
            this.labelAdminUsername.TabIndex = 4;
            this.labelAdminUsername.Text = "Username:";
            this.labelAdminUsername.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // SecurityStep
            // 
            this.Controls.Add(this.groupBoxAdminUser);
            this.Name = "SecurityStep";
            this.StepDescription = "Choose how you wish to configure the required components";
            this.StepTitle = "Required Framework Components";
            this.ShowStep += new ShowStepEventHandler(SecurityStep_ShowStep);
            this.ValidateStep += new CancelEventHandler(SecurityStep_ValidateStep);
            this.Controls.SetChildIndex(this.groupBoxAdminUser, 0);
            this.Controls.SetChildIndex(this.Description, 0);
            this.groupBoxAdminUser.ResumeLayout(false);
            this.groupBoxAdminUser.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

		private void SecurityStep_ValidateStep(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Make sure that we have values for configuring the Admin user created in the DB
			System.Text.StringBuilder missingValues = new System.Text.StringBuilder();

			// Only an empty string counts as missing, so a value of spaces passes.
			if(textBoxAdminUsername.Text == "") 
				missingValues.Append(Environment.NewLine + "Administrator Username");

			if(textBoxAdminPassword.Text == "") 
				missingValues.Append(Environment.NewLine + "Administrator Password");

			// This check runs even when the password is empty. If both boxes are empty, they
			// match, so only the missing password is reported.
			if(textBoxAdminPassword.Text != textBoxConfirmAdminPassword.Text) 
				missingValues.Append(Environment.NewLine + "Confirmation of passwords do not match");
						
			// Every problem is collected first so that one message lists them all. Setting Cancel
			// keeps the wizard on this step.
			if(missingValues.Length > 0)
			{
				MessageBox.Show("Please enter the following to continue:" + Environment.NewLine + missingValues.ToString(), "Missing Information", MessageBoxButtons.OK, MessageBoxIcon.Error);
				e.Cancel = true;
			}
		}


		private void SecurityStep_ShowStep(object sender, ShowStepEventArgs e)
		{
			// The step registered as "rfc_main" must be a MainStep, or this cast throws.
			MainStep oMainStep = (MainStep)base.Wizard.GetStep("rfc_main");
			//Condition for checking on user selection
			//If the the user didn't checked the Create database option in the second step should skip this step.
			if(oMainStep.RunDbScript == false || oMainStep.InstallationAction == EPiServer.Install.Wizard.InstallationAction.Upgrade || oMainStep.MembershipAndRoleProvider == "RFC Integration Provider")
			{
				// The step is skipped by moving on in the same direction the user was already
				// going, so Back passes over it just as Next does.
				if(e.Direction == EPiServer.Install.Wizard.BaseWizard.StepDirection.Next)
					base.Wizard.MoveNext();
				else if(e.Direction == EPiServer.Install.Wizard.BaseWizard.StepDirection.Back)
					base.Wizard.MoveBack();
			}
		}

	}
}
