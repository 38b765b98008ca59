/*
 * Holds the parts of an SDO_GEOMETRY value as decimals, arrays and a Point3D, and decodes the
 * digit groups of the type code.
 */
using System;

namespace Samples.Geometry
{
	/// <summary>
	/// Client-side representation of an SDO_GEOMETRY value.
	/// </summary>
	public class SdoGeometry
	{
		private decimal sdoGType;
		private decimal sdoSrid;
		private Point3D sdoPoint;
		private decimal [] sdoElemInfo;
		private decimal [] sdoOrdinate;

        /// <summary>
        /// Shared by all default-constructed instances; being zero-length, it holds nothing one
        /// instance could change for another.
        /// </summary>
        private static decimal[] emptyDecimalArray = new decimal[0];
        public SdoGeometry() : base()
		{
			this.sdoGType = default(decimal);
			this.sdoSrid  = default(decimal);
            this.sdoElemInfo = emptyDecimalArray;
            this.sdoOrdinate = emptyDecimalArray;
			// The default point is the origin, not null.
			this.sdoPoint = new Point3D();
		}

		/// <summary>
		/// Copies the arrays and the point into new instances, so the copy can be changed without
		/// touching source; a null source keeps the default values.
		/// </summary>
		public SdoGeometry(SdoGeometry source) : this()
		{
			if (this != source)
			{
				if (source != null)
				{
					this.sdoGType = source.SdoGType;
					this.sdoSrid  = source.SdoSrid;
					this.sdoElemInfo = new decimal [source.SdoElemInfo.Length];
					source.SdoElemInfo.CopyTo(this.sdoElemInfo, 0);
					this.sdoOrdinate = new decimal [source.SdoOrdinate.Length];
					source.SdoOrdinate.CopyTo(this.sdoOrdinate, 0);
					if (source.SdoPoint != null)
						this.sdoPoint = new Point3D(source.SdoPoint.X, source.SdoPoint.Y, source.SdoPoint.Z);
					else
						this.sdoPoint = null;
				}
			}
		}


        /// <summary>
        /// Stores the given point and arrays as they are, so they stay shared with the caller.
        /// </summary>
        public SdoGeometry(decimal gType, decimal srid, Point3D point, decimal[] elemInfo, decimal[] ordinate)
        {
            this.sdoGType = gType;
            this.sdoSrid = srid;
            this.sdoPoint = point;
            this.sdoElemInfo = elemInfo;
            this.sdoOrdinate = ordinate;
        }

		public decimal SdoGType
		{
			get { return this.sdoGType; }
			set { this.sdoGType = value; }
		}

		public decimal SdoSrid
		{
			get { return this.sdoSrid; }
			set { this.sdoSrid = value; }
		}

		public Point3D SdoPoint
		{
			get { return this.sdoPoint; }
			set { this.sdoPoint = value; }
		}

		public decimal [] SdoElemInfo
		{
			get { return this.sdoElemInfo; }
			set { this.sdoElemInfo = value; }
		}

		public decimal [] SdoOrdinate
		{
			get { return this.sdoOrdinate; }
			set { this.sdoOrdinate = value; }
		}

		public int GetGType()
		{
			// Last two digits: 3002 % 100 gives 2.
			return (int)(sdoGType % 100);
		}

		public int GetDims()
		{
			// Thousands digit and above: 3002 / 1000 is 3.002, truncated to 3.
			return (int)(sdoGType / 1000);
		}

		public int GetLrsDim()
		{
			// Hundreds digit: 4302 / 100 is 43.02, truncated to 43, and 43 % 10 gives 3.
			int result = (int)(this.sdoGType / 100);
			result = result % 10;
			return result;
		}

	}
}
