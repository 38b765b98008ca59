// Stand-in of the report engine's document classes, for the report classes in Samples/Crystal.
// A report is an embedded resource of the report class's assembly; the stand-in reads one section name
// a line from it and renders nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace CrystalDecisions.CrystalReports.Engine
{
	public class Section
	{
		public Section(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public class ReportDefinition
	{
		public ReportDefinition(IList<Section> sections)
		{
			Sections = sections;
		}

		public IList<Section> Sections { get; }
	}

	public class ReportDocument : Component
	{
		private ReportDefinition reportDefinition;

		public ReportDefinition ReportDefinition
		{
			get
			{
				if (reportDefinition == null)
					reportDefinition = Load();
				return reportDefinition;
			}
		}

		protected virtual ReportDefinition Load()
		{
			return new ReportDefinition(new List<Section>());
		}
	}

	public class ReportClass : ReportDocument
	{
		public virtual string ResourceName { get; set; }

		public virtual bool NewGenerator { get; set; }

		public virtual string FullResourceName { get; set; }

		/// <summary>
		/// Reads the report file that FullResourceName names in the assembly of the report class.
		/// </summary>
		protected override ReportDefinition Load()
		{
			Stream stream = GetType().Assembly.GetManifestResourceStream(FullResourceName);
			if (stream == null)
				throw new InvalidOperationException("Report resource not found: " + FullResourceName);
			List<Section> sections = new List<Section>();
			using (StreamReader reader = new StreamReader(stream))
				for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
					if (line.Trim().Length != 0)
						sections.Add(new Section(line.Trim()));
			return new ReportDefinition(sections);
		}
	}
}
