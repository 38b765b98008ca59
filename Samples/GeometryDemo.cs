using System.Data;
using Devart.Data.Oracle;
using Samples.Geometry;

namespace Samples
{
	/// <summary>
	/// Registers the geometry sample under the name Geometry.
	/// </summary>
	public class GeometryDemo : Demo
	{
		#region Scripts
		/// <summary>
		/// Creates the DEMO_GEOMETRY table that GeometryDemoControl reads, with three described rows
		/// whose figures are still NULL: they are drawn in the control and saved with Update.
		/// </summary>
		public override string CreateSql
		{
			get
			{
				return
					"CREATE TABLE DEMO_GEOMETRY (ID NUMBER PRIMARY KEY, DESCRIPTION VARCHAR2(50), GEOMETRY_OBJECT SDO_GEOMETRY);" +
					"INSERT INTO DEMO_GEOMETRY (ID, DESCRIPTION) VALUES (1, 'House');" +
					"INSERT INTO DEMO_GEOMETRY (ID, DESCRIPTION) VALUES (2, 'Garden');" +
					"INSERT INTO DEMO_GEOMETRY (ID, DESCRIPTION) VALUES (3, 'Road');";
			}
		}

		/// <summary>
		/// Removes the table that CreateSql created.
		/// </summary>
		public override string DropSql
		{
			get
			{
				return
					"DROP TABLE DEMO_GEOMETRY;";
			}
		}
		#endregion

		#region description
		private const string descriptionShort =
@"This sample demonstrates working with Oracle Spatial objects of the SDO_GEOMETRY type.";

		private const string descriptionFull =
@"This sample demonstrates working with Oracle Spatial objects of the SDO_GEOMETRY type. Press Create to make the DEMO_GEOMETRY table, then Fill. Add figures to the selected row's picture with its context menu and save them with Update; Show All opens each stored figure in its own window.";

		#endregion

		public GeometryDemo() : base("Geometry", descriptionShort, descriptionFull)
		{
		}

		protected override BaseDemoControl CreateDemoControl(IDbConnection connection)
		{
			return new GeometryDemoControl((OracleConnection)connection);
		}
	}
}
