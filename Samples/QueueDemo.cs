/*
 * Registers the Advanced Queuing sample under the name "Queue" and supplies SQL scripts that
 * create and drop a MESSAGE object type.
 */
using System.Collections;
using System.Data;
using System.Windows.Forms;
using Devart.Data.Oracle;

namespace Samples
{
	public class QueueDemo : Demo
	{
		#region Scripts
		/// <summary>
		/// Defines MESSAGE with two VARCHAR2 attributes, nickname up to 15 and mestext up to 80
		/// characters; CREATE OR REPLACE lets the script run again over an existing type.
		/// </summary>
		public override string CreateSql
		{
			get
			{
				return 
					"CREATE or REPLACE TYPE MESSAGE AS OBJECT (nickname VARCHAR2(15), mestext VARCHAR2(80));";
			}
		}
		
		public override string DropSql
		{
			get
			{
				return
					"DROP TYPE MESSAGE;";
			}
		}
		#endregion

		#region description
		private const string descriptionShort =
@"This sample illustrates usage of the Oracle Advanced Queuing (AQ) technology.";

		private const string descriptionFull =
@"This sample illustrates usage of the Oracle Advanced Queuing (AQ) technology.";
    
		#endregion

		public QueueDemo() : base("Queue", descriptionShort, descriptionFull, "Samples.Queue.Queue.bmp")
		{
		}

		/// <summary>
		/// Casts to OracleConnection, since QueueDemoControl is built from an Oracle connection.
		/// </summary>
		protected override BaseDemoControl CreateDemoControl(IDbConnection connection)
		{
			return new QueueDemoControl((OracleConnection)connection);
		}
	}
}
