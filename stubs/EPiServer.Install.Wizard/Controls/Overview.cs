// Stand-in for the wizard framework's overview list, which cannot be had: the lines that the
// finish page shows, each with a check mark for its flag.
namespace EPiServer.Install.Wizard.Controls
{
	using System.Collections.ObjectModel;

	public class OverviewItem
	{
		public OverviewItem(string text, bool flag)
		{
			Text = text;
			Flag = flag;
		}

		public string Text { get; private set; }

		public bool Flag { get; private set; }
	}

	public class OverviewCollection : Collection<OverviewItem>
	{
	}
}
