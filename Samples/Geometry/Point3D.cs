namespace Samples.Geometry
{
	/// <summary>
	/// Point in three-dimensional space.
	/// </summary>
	public class Point3D
	{
        private decimal x;
		private decimal y;
		private decimal z;

        public Point3D():base()
		{
			this.x = default(decimal);
			this.y = default(decimal);
			this.z = default(decimal);
		}

        public Point3D(decimal x, decimal y, decimal z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

		public decimal X
		{
			get { return this.x; }
			set { this.x = value; }
		}

		public decimal Y
		{
			get { return this.y; }
			set { this.y = value; }
		}

		public decimal Z
		{
			get { return this.z; }
			set { this.z = value; }
		}
        /// <summary>
        /// For example, a point at (1, 2, 0) prints as "Point (X: 1, Y: 2, Z: 0)".
        /// </summary>
        public override string ToString()
        {
            return "Point (X: " + this.X.ToString() + ", Y: " + this.Y.ToString() + ", Z: " + this.Z.ToString() + ")";
        }

        /// <summary>
        /// This is a single shared instance, so changing its coordinates changes it for every
        /// holder.
        /// </summary>
        public static Point3D Empty=new Point3D(0m,0m,0m);

	}
}
