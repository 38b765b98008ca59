/*
 * Registers the PL/SQL table sample under the name "PlSqlTable" with its short and full
 * descriptions.
 */
using System.Data;
using System.Windows.Forms;
using Devart.Data.Oracle;

namespace Samples
{
  public class PlSqlTableDemo : Demo
	{
		#region descriptionShort

    private const string descriptionShort = 
@"This sample project demonstrates working with parameters of PL/SQL Table type, which is similar to arrays in programming languages such as C#.";

		#endregion

		#region descriptionFull

    private const string descriptionFull = 
@"This sample project demonstrates working with parameters of PL/SQL Table type, which is similar to arrays in programming languages such as C#.";
		
		#endregion

		public PlSqlTableDemo()
			: base("PlSqlTable", descriptionShort, descriptionFull)
		{

		}

		/// <summary>
		/// The connection is cast to OracleConnection, so a connection of another type fails here
		/// with an InvalidCastException.
		/// </summary>
		protected override BaseDemoControl CreateDemoControl(IDbConnection connection)
		{
			return new PlSqlTableDemoControl((OracleConnection)connection);
		}
	}
}
