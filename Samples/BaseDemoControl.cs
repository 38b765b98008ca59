using System;
using System.Windows.Forms;

namespace Samples
{
	/// <summary>
	/// The control of a sample. Text put in status goes to the start form's status bar on OnWriteStatus.
	/// </summary>
	public class BaseDemoControl : UserControl
	{
		protected string status;

		public event EventHandler WriteStatus;

		public string Status
		{
			get { return status; }
		}

		protected void OnWriteStatus()
		{
			if (WriteStatus != null)
				WriteStatus(this, EventArgs.Empty);
		}
	}
}
