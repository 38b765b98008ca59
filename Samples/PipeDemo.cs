/*
 * Lists the pipe sample with its two descriptions and no image. It overrides neither script, so
 * Create and Drop run nothing for it.
 */
using System.Data;
using Devart.Data.Oracle;

namespace Samples
{
	/// <summary>
	/// Registers the pipe sample under the name Pipe.
	/// </summary>
	public class PipeDemo : Demo
	{
		#region description

		private const string descriptionShort =
@"This sample demonstrates sending and receiving messages through Oracle pipes (DBMS_PIPE).";

		private const string descriptionFull =
@"This sample demonstrates sending and receiving messages through Oracle pipes (DBMS_PIPE). Select a cell of the EMP table and press Send to send its value, or Send Row to send the whole row, then press Recieve to take the message from the pipe named above.";

		#endregion

		public PipeDemo()
			: base("Pipe", descriptionShort, descriptionFull)
		{
		}

		protected override BaseDemoControl CreateDemoControl(IDbConnection connection)
		{
			// The cast requires the start form's shared connection to be an OracleConnection; any
			// other IDbConnection throws an InvalidCastException here.
			return new PipeDemoControl((OracleConnection)connection);
		}
	}
}
