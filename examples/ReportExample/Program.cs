using System;
using System.Windows.Forms;
using CrystalDecisions.Windows.Forms;
using Samples.Crystal;

namespace ReportExample
{
	/// <summary>
	/// Shows the sample report in the viewer; the window closes once it has been shown.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main()
		{
			CrystalReportViewer viewer = new CrystalReportViewer();
			viewer.Dock = DockStyle.Fill;
			viewer.ReportSource = new CachedCrystalReport();

			Form form = new Form();
			form.Text = "Report";
			form.Controls.Add(viewer);
			form.Shown += delegate { viewer.Refresh(); form.Close(); };
			Application.Run(form);

			CrystalReport report = (CrystalReport)viewer.Report;
			Console.WriteLine("Shown {0}: {1} sections", report.FullResourceName, report.ReportDefinition.Sections.Count);
		}
	}
}
