using System;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;
using Samples.Crystal;

namespace ReportExample
{
	/// <summary>
	/// Shows the sample report in the viewer; the window closes once it has been shown, then the
	/// names of its sections are printed through the typed properties.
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
			foreach (Section section in new[] { report.Section1, report.Section2, report.Section3, report.Section4, report.Section5, report.Section6, report.Section7 })
				Console.WriteLine(section.Name);
			Console.WriteLine("Shown {0}: {1} sections", report.FullResourceName, report.ReportDefinition.Sections.Count);
		}
	}
}
