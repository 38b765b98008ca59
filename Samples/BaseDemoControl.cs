using System;
using System.Windows.Forms;

namespace Samples
{
	/// <summary>
	/// The control of a sample. Text put in writeStatus1 goes to the start form's status bar on OnWriteStatus.
	/// </summary>
	public class BaseDemoControl : UserControl
	{
		protected string writeStatus1;

		public event EventHandler WriteStatus;

		public string Status
		{
			get { return writeStatus1; }
		}

		protected void OnWriteStatus()
		{
			if (WriteStatus != null)
				WriteStatus(this, EventArgs.Empty);
		}
	}
}
