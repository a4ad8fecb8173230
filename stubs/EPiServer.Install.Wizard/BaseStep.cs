// Stand-in for the wizard framework's page base class, which cannot be had: a user control with a
// title, a description and the events that the wizard raises when it shows or leaves the page.
namespace EPiServer.Install.Wizard
{
	using System;
	using System.ComponentModel;
	using System.Windows.Forms;

	public delegate void ShowStepEventHandler(object sender, ShowStepEventArgs e);

	public class ShowStepEventArgs : EventArgs
	{
		public ShowStepEventArgs(BaseWizard.StepDirection direction)
		{
			Direction = direction;
		}

		/// <summary>The way the user was moving when the step was shown.</summary>
		public BaseWizard.StepDirection Direction { get; private set; }
	}

	public class BaseStep : UserControl
	{
		protected Label Description;

		public BaseStep()
		{
			Description = new Label();
			Description.Name = "Description";
			Description.Dock = DockStyle.Bottom;
			Description.Height = 40;
			Controls.Add(Description);
		}

		public string StepTitle { get; set; }

		public string StepDescription { get; set; }

		/// <summary>The wizard the step was added to.</summary>
		public BaseWizard Wizard { get; internal set; }

		/// <summary>Raised each time the wizard shows the step.</summary>
		public event ShowStepEventHandler ShowStep;

		/// <summary>Raised when the user presses Next; a handler that cancels keeps the wizard here.</summary>
		public event CancelEventHandler ValidateStep;

		internal void RaiseShowStep(BaseWizard.StepDirection direction)
		{
			if (ShowStep != null)
				ShowStep(this, new ShowStepEventArgs(direction));
		}

		internal bool RaiseValidateStep()
		{
			CancelEventArgs e = new CancelEventArgs();
			if (ValidateStep != null)
				ValidateStep(this, e);
			return !e.Cancel;
		}
	}
}
