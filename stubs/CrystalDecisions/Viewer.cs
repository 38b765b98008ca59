// Stand-in of the report engine's Windows Forms viewer, for the report example of Samples.
// It draws one band a section with the section's name.
using System.Drawing;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportSource;

namespace CrystalDecisions.Windows.Forms
{
	public class CrystalReportViewer : Control
	{
		private object reportSource;
		private ReportDocument report;

		public CrystalReportViewer()
		{
			BackColor = Color.White;
			ResizeRedraw = true;
		}

		/// <summary>
		/// A report document, or a cached report that creates one.
		/// </summary>
		public object ReportSource
		{
			get { return reportSource; }
			set
			{
				reportSource = value;
				report = value is ICachedReport ? ((ICachedReport)value).CreateReport() : (ReportDocument)value;
				Invalidate();
			}
		}

		/// <summary>
		/// The report being shown.
		/// </summary>
		public ReportDocument Report
		{
			get { return report; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (report == null)
				return;
			int y = 0;
			foreach (Section section in report.ReportDefinition.Sections)
			{
				e.Graphics.DrawRectangle(Pens.Gray, 0, y, Width - 1, 24);
				e.Graphics.DrawString(section.Name, Font, Brushes.Black, 4, y + 4);
				y += 24;
			}
		}
	}
}
