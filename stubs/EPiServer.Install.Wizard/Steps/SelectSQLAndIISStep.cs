// Stand-in for the wizard framework's database and web site page, which cannot be had: the
// connection string of the SQL Server database and the folder of the web site.
namespace EPiServer.Install.Wizard.Steps
{
	using System.Windows.Forms;

	public class SelectSQLAndIISStep : BaseStep
	{
		private Label labelSqlConnectionString;
		private TextBox textBoxSqlConnectionString;
		private Label labelIISPath;
		private TextBox textBoxIISPath;

		public SelectSQLAndIISStep()
		{
			InitializeComponent();
		}

		public string SqlConnectionString
		{
			get { return textBoxSqlConnectionString.Text; }
		}

		/// <summary>The folder of the web site.</summary>
		public string IISPath
		{
			get { return textBoxIISPath.Text; }
		}

		private void InitializeComponent()
		{
			this.labelSqlConnectionString = new Label();
			this.textBoxSqlConnectionString = new TextBox();
			this.labelIISPath = new Label();
			this.textBoxIISPath = new TextBox();
			this.SuspendLayout();
			this.labelSqlConnectionString.SetBounds(40, 8, 440, 20);
			this.labelSqlConnectionString.Name = "labelSqlConnectionString";
			this.labelSqlConnectionString.Text = "SQL Server connection string:";
			this.textBoxSqlConnectionString.SetBounds(40, 30, 440, 20);
			this.textBoxSqlConnectionString.Name = "textBoxSqlConnectionString";
			this.textBoxSqlConnectionString.TabIndex = 1;
			this.labelIISPath.SetBounds(40, 64, 440, 20);
			this.labelIISPath.Name = "labelIISPath";
			this.labelIISPath.Text = "Web site folder:";
			this.textBoxIISPath.SetBounds(40, 86, 440, 20);
			this.textBoxIISPath.Name = "textBoxIISPath";
			this.textBoxIISPath.TabIndex = 2;
			this.Controls.AddRange(new Control[] { this.labelSqlConnectionString, this.textBoxSqlConnectionString, this.labelIISPath, this.textBoxIISPath });
			this.Name = "SelectSQLAndIISStep";
			this.Description.Text = "Enter the database to install into and the folder of the web site";
			this.StepTitle = "Database and Web Site";
			this.StepDescription = "Enter the database to install into and the folder of the web site";
			this.ResumeLayout(false);
		}
	}
}
