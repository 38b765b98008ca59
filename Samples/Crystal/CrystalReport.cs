/*
 * Binds a report class to an embedded report layout. ResourceName and FullResourceName return
 * fixed names, NewGenerator is fixed at true, and every setter discards its value. The SectionN
 * properties return entries of ReportDefinition.Sections by position, so reading Section5 needs a
 * layout with at least seven sections.
 */
using System.ComponentModel;

using CrystalDecisions;
using CrystalDecisions.Shared;
using CrystalDecisions.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;

namespace Samples.Crystal
{
	public class CrystalReport : ReportClass
	{
		public CrystalReport() 
		{
		}

		public override string ResourceName
		{
			get
			{
				return "CrystalReport.rpt";
			}
			set
			{
				// do nothing
			}
		}

		public override bool NewGenerator
		{
			get
			{
				return true;
			}
			set
			{
				// do nothing
			}
		}

		/// <summary>
		/// The same file name as ResourceName, prefixed with the namespace.
		/// </summary>
		public override string FullResourceName
		{
			get
			{
				return "Samples.Crystal.CrystalReport.rpt";
			}
			set
			{
				// do nothing
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Section Section1 
		{
			get
			{
				return this.ReportDefinition.Sections[0];
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Section Section2 
		{
			get
			{
				return this.ReportDefinition.Sections[1];
			}
		}

		/// <summary>
		/// Section6 reads index 2 and Section3 reads index 3, so the names do not follow position
		/// order. Go by the index when changing these properties.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Section Section6 
		{
			get
			{
				return this.ReportDefinition.Sections[2];
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Section Section3 
		{
			get
			{
				return this.ReportDefinition.Sections[3];
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Section Section7 
		{
			get
			{
				return this.ReportDefinition.Sections[4];
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Section Section4 
		{
			get
			{
				return this.ReportDefinition.Sections[5];
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Section Section5 
		{
			get
			{
				return this.ReportDefinition.Sections[6];
			}
		}
	}
}
