/*
 * Exposes a Crystal report as a cacheable report component. CreateReport builds a fresh
 * CrystalReport and gives it this component's Site, while the caching properties return fixed
 * values and discard anything assigned to them.
 */
using System;
using System.Drawing;
using System.ComponentModel;

using CrystalDecisions.Shared;
using CrystalDecisions.ReportSource;
using CrystalDecisions.CrystalReports.Engine;

namespace Samples.Crystal
{
	[ToolboxBitmap(typeof(CrystalDecisions.Shared.ExportOptions), "report.bmp")]
	public class CachedCrystalReport : Component, ICachedReport
	{
		public CachedCrystalReport()
		{
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool IsCacheable
		{
			set
			{
				// do nothing
			}
			get
			{
				return true;
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool ShareDBLogonInfo
		{
			set
			{
				// do nothing
			}
			get
			{
				return false;
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual TimeSpan CacheTimeOut
		{
			set
			{
				// do nothing
			}
			get
			{
				return CachedReportConstants.DEFAULT_TIMEOUT;
			}
		}
		
		/// <summary>
		/// Each call returns a new report instance. It shares this component's Site, so it reaches
		/// the same container services.
		/// </summary>
		public virtual ReportDocument CreateReport()
		{
			CrystalReport rpt = new CrystalReport();
			rpt.Site = this.Site;
			return rpt;
		}
		
		/// <summary>
		/// Returns null for every request, without reading the request.
		/// </summary>
		public virtual string GetCustomizedCacheKey(RequestContext request)
		{
			return null;
		}
	}
}
