/*
 * Shows the EMP table in a grid beside a log box and exchanges values through an Oracle database
 * pipe. Send turns the current grid cell into one typed pipe message. Send Row turns every column
 * of the current row into a message collection. Receive reads what arrives on the pipe and appends
 * it to the log. Both pipes and the SELECT command share the connection passed to the constructor,
 * and the grid is reloaded or emptied as that connection opens or closes. Each send or receive
 * first copies the pipe name from the text box.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Devart.Data.Oracle;

namespace Samples
{
	/// <summary>
	/// Summary description for PipeDemoControl.
	/// </summary>
	public class PipeDemoControl : BaseDemoControl
	{
		/// <summary>
		/// Replaced by an empty DataSet when the connection leaves the Open state, so Tables.Count
		/// is 0 until the next fill.
		/// </summary>
		private DataSet dataSet;
		private System.Windows.Forms.Panel topPanel;
		private System.Windows.Forms.Button btClear;
		private System.Windows.Forms.Button btReceive;
		private System.Windows.Forms.TextBox tbPipe;
		private System.Windows.Forms.Label lbPipe;
		private System.Windows.Forms.DataGrid dgEmp;
		private System.Windows.Forms.TextBox tbLog;
		private System.Windows.Forms.Button btSendRow;
		private System.Windows.Forms.Button btSend;
		/// <summary>
		/// Used only for sending; its name is overwritten from tbPipe before every send.
		/// </summary>
		private OraclePipe oraPipe1;
		/// <summary>
		/// Used only for receiving; it is renamed from tbPipe before each receive.
		/// </summary>
		private OraclePipe oraPipe2;
		private OracleCommand oraCommand;
		private OracleDataAdapter oraDataAdapter;
	
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public PipeDemoControl()
		{
			// Required for Windows.Forms Class Composition Designer support
			InitializeComponent();

		}

		/// <summary>
		/// Binds the command and both pipes to one connection. If the connection is already open
		/// the grid is filled at once; otherwise the StateChange handler fills it when the
		/// connection opens.
		/// </summary>
		public PipeDemoControl(OracleConnection connection) : this()
		{
			oraCommand.Connection = connection;
			oraPipe1.Connection = connection;
			oraPipe2.Connection = connection;

			if (connection.State == ConnectionState.Open)
			{
				// Fill the dataSet variable with data.
				oraDataAdapter.Fill(dataSet);
				// Fill the DataGrid with data from the first DataSet table.
				dgEmp.DataSource = dataSet.Tables[0];
			}
			// Keeps the grid in step with later opens and closes of the connection.
			connection.StateChange += new StateChangeEventHandler(connection_StateChange);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				{
					if (components != null)
					{
						components.Dispose();
					}
				}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.oraPipe2 = new Devart.Data.Oracle.OraclePipe();
			this.oraPipe1 = new Devart.Data.Oracle.OraclePipe();
			this.oraCommand = new Devart.Data.Oracle.OracleCommand();
			this.oraDataAdapter = new Devart.Data.Oracle.OracleDataAdapter();
			this.dataSet = new System.Data.DataSet();
			this.topPanel = new System.Windows.Forms.Panel();
			this.btClear = new System.Windows.Forms.Button();
			this.btReceive = new System.Windows.Forms.Button();
			this.tbPipe = new System.Windows.Forms.TextBox();
			this.lbPipe = new System.Windows.Forms.Label();
			this.dgEmp = new System.Windows.Forms.DataGrid();
			this.tbLog = new System.Windows.Forms.TextBox();
			this.btSendRow = new System.Windows.Forms.Button();
			this.btSend = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.dataSet)).BeginInit();
			this.topPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgEmp)).BeginInit();
			this.SuspendLayout();
			// 
			// oraPipe2
			// 
			this.oraPipe2.PipeName = "dotConnect";
			this.oraPipe2.ReceiveTimeout = 5;
			// 
			// oraPipe1
			// 
			this.oraPipe1.PipeName = "dotConnect";
			this.oraPipe1.SendTimeout = 5;
			// 
			// oraCommand
			// 
			this.oraCommand.CommandText = "SELECT * FROM EMP";
			this.oraCommand.Name = "oraCommand";
			this.oraCommand.Owner = this;
			// 
			// oraDataAdapter
			// 
			this.oraDataAdapter.SelectCommand = this.oraCommand;
			// 
			// dataSet
			// 
			this.dataSet.DataSetName = "NewDataSet";
			this.dataSet.Locale = new System.Globalization.CultureInfo("ru-RU");
			// 
			// topPanel
			// 
			this.topPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.btSendRow,
																				   this.btSend,
																				   this.btClear,
																				   this.btReceive,
																				   this.tbPipe,
																				   this.lbPipe});
			this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.topPanel.Name = "topPanel";
			this.topPanel.Size = new System.Drawing.Size(568, 24);
			this.topPanel.TabIndex = 3;
			// 
			// btClear
			// 
			this.btClear.Dock = System.Windows.Forms.DockStyle.Right;
			this.btClear.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btClear.Location = new System.Drawing.Point(418, 0);
			this.btClear.Name = "btClear";
			this.btClear.Size = new System.Drawing.Size(75, 24);
			this.btClear.TabIndex = 20;
			this.btClear.Text = "Clear";
			this.btClear.Click += new System.EventHandler(this.btClear_Click);
			// 
			// btReceive
			// 
			this.btReceive.Dock = System.Windows.Forms.DockStyle.Right;
			this.btReceive.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btReceive.Location = new System.Drawing.Point(493, 0);
			this.btReceive.Name = "btReceive";
			this.btReceive.Size = new System.Drawing.Size(75, 24);
			this.btReceive.TabIndex = 19;
			this.btReceive.Text = "Recieve";
			this.btReceive.Click += new System.EventHandler(this.btReceive_Click);
			// 
			// tbPipe
			// 
			this.tbPipe.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.tbPipe.Location = new System.Drawing.Point(288, 1);
			this.tbPipe.Name = "tbPipe";
			this.tbPipe.Size = new System.Drawing.Size(80, 20);
			this.tbPipe.TabIndex = 14;
			this.tbPipe.Text = "dotConnect";
			// 
			// lbPipe
			// 
			this.lbPipe.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.lbPipe.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.lbPipe.Location = new System.Drawing.Point(224, 5);
			this.lbPipe.Name = "lbPipe";
			this.lbPipe.Size = new System.Drawing.Size(64, 14);
			this.lbPipe.TabIndex = 17;
			this.lbPipe.Text = "Pipe name";
			// 
			// dgEmp
			// 
			this.dgEmp.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left);
			this.dgEmp.CaptionVisible = false;
			this.dgEmp.DataMember = "";
			this.dgEmp.DataSource = this.dataSet;
			this.dgEmp.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgEmp.Location = new System.Drawing.Point(0, 24);
			this.dgEmp.Name = "dgEmp";
			this.dgEmp.ReadOnly = true;
			this.dgEmp.Size = new System.Drawing.Size(288, 296);
			this.dgEmp.TabIndex = 11;
			// 
			// tbLog
			// 
			this.tbLog.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.tbLog.BackColor = System.Drawing.Color.White;
			this.tbLog.Location = new System.Drawing.Point(288, 24);
			this.tbLog.Multiline = true;
			this.tbLog.Name = "tbLog";
			this.tbLog.ReadOnly = true;
			this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbLog.Size = new System.Drawing.Size(280, 296);
			this.tbLog.TabIndex = 12;
			this.tbLog.Text = "";
			// 
			// btSendRow
			// 
			this.btSendRow.Dock = System.Windows.Forms.DockStyle.Left;
			this.btSendRow.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btSendRow.Location = new System.Drawing.Point(75, 0);
			this.btSendRow.Name = "btSendRow";
			this.btSendRow.Size = new System.Drawing.Size(75, 24);
			this.btSendRow.TabIndex = 23;
			this.btSendRow.Text = "Send Row";
			this.btSendRow.Click += new System.EventHandler(this.btSendRow_Click);
			// 
			// btSend
			// 
			this.btSend.Dock = System.Windows.Forms.DockStyle.Left;
			this.btSend.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btSend.Name = "btSend";
			this.btSend.Size = new System.Drawing.Size(75, 24);
			this.btSend.TabIndex = 22;
			this.btSend.Text = "Send";
			this.btSend.Click += new System.EventHandler(this.btSend_Click);
			// 
			// PipeDemoControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.tbLog,
																		  this.dgEmp,
																		  this.topPanel});
			this.Name = "PipeDemoControl";
			this.Size = new System.Drawing.Size(568, 320);
			this.Resize += new System.EventHandler(this.PipeDemoControl_Resize);
			((System.ComponentModel.ISupportInitialize)(this.dataSet)).EndInit();
			this.topPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgEmp)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Splits the area below the top panel into two equal columns. For example, at 568 by 320
		/// the grid becomes 284 wide and 296 high (320 minus the 24-pixel panel), and the log moves
		/// to x = 284 with the same size.
		/// </summary>
		private void PipeDemoControl_Resize(object sender, System.EventArgs e)
		{
			Control control = (Control)sender;
			dgEmp.Width = control.Width / 2;
			dgEmp.Height = control.Height - topPanel.Height;
			tbLog.Location =new Point(dgEmp.Width, tbLog.Location.Y);
			tbLog.Size = dgEmp.Size;
		}

		private void connection_StateChange(object sender, StateChangeEventArgs e)
		{
			// On open the EMP rows are reloaded; any other state unbinds the grid and drops the
			// old data.
			if (((OracleConnection)sender).State == ConnectionState.Open)
			{
				// Fill the dataSet variable with data.
				oraDataAdapter.Fill(dataSet);
				// Fill the DataGrid with data from the first DataSet table.
				dgEmp.DataSource = dataSet.Tables[0];
			}
			else
			{
				dgEmp.DataSource = null;
				dgEmp.DataMember = string.Empty;
				// A fresh DataSet makes HasCurrentRow false, so the send buttons do nothing while
				// disconnected.
				dataSet = new DataSet();
			}
		}

		private void btClear_Click(object sender, System.EventArgs e)
		{
			tbLog.Clear();
		}

		/// <summary>
		/// False when there is no table, no current row or the table is empty; nothing is sent then.
		/// </summary>
		private bool HasCurrentRow
		{
			// The upper bound keeps the Rows lookups in both send handlers inside the first table.
			get { return dataSet.Tables.Count != 0 && dgEmp.CurrentRowIndex >= 0 && dgEmp.CurrentRowIndex < dataSet.Tables[0].Rows.Count; }
		}

		private void btSend_Click(object sender, System.EventArgs e)
		{
			if (HasCurrentRow)
			{
				// The cell's row and column numbers index straight into the first table, so the
				// value is read from the DataSet rather than from the grid's display.
				DataGridCell cell = dgEmp.CurrentCell;
				// Get the column type
				Type columnType = dataSet.Tables[0].Columns[cell.ColumnNumber].DataType;
				// Retrieve the data from DataGrid gathering RowNumber and ColumnNumber from CurrentCell property
				object value = dataSet.Tables[0].Rows[cell.RowNumber][cell.ColumnNumber];
				
				// The message type follows the column's .NET type: a DBNull cell is sent as the
				// integer 0, DateTime as Date, Int32 and Double as the matching numeric type, and
				// string as VarChar.
				OraclePipeMessage pipeMsg = null;

				// Check the data type and create exact value for OraclePipeMessage.

				if (value.GetType() == typeof(DBNull))
				{
					pipeMsg = new OraclePipeMessage(0, OracleDbType.Int32);
				}
				else if (columnType == typeof(DateTime)) 				// DATE
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.Date);
				}
				else if(columnType == typeof(Int32))		// NUMBER
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.Int32);
				}
				else if(columnType == typeof(Double))		// NUMBER
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.Double);
				}
				else if(columnType == typeof(string))	// VARCHAR2
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.VarChar);
				}

				// The pipe name is read at click time, so sender and receiver only meet when both
				// use the same text.
				oraPipe1.PipeName = tbPipe.Text;
				oraPipe1.Send(pipeMsg);
			}
		}

		private void btSendRow_Click(object sender, System.EventArgs e)
		{
			if (!HasCurrentRow)
				return;

			OraclePipeMessageCollection pipeMsgCol = new OraclePipeMessageCollection();

			// Every column of the current cell's row becomes one message, in column order, using
			// the same type mapping as btSend_Click.
			DataRow row = dataSet.Tables[0].Rows[dgEmp.CurrentCell.RowNumber];
			
			for (int i = 0; i < row.ItemArray.Length; i++)
			{
				OraclePipeMessage pipeMsg = null;

				// Get the column type.
				Type columnType = dataSet.Tables[0].Columns[i].DataType;
				// Retrieve the data and create exact value for OraclePipeMessage.
				object value = row[i];
				
				if (value.GetType() == typeof(DBNull))
				{
					pipeMsg = new OraclePipeMessage(0, OracleDbType.Int32);
				}
				else if (columnType == typeof(DateTime)) 				// DATE
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.Date);
				}
				else if(columnType == typeof(Int32))		// NUMBER
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.Int32);
				}
				else if(columnType == typeof(Double))		// NUMBER
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.Double);
				}
				else if(columnType == typeof(string))	// VARCHAR2
				{
					pipeMsg = new OraclePipeMessage(value, OracleDbType.VarChar);
				}

				pipeMsgCol.Add(pipeMsg);
			}
			// All column messages go out together in one Send call as a collection.
			oraPipe1.PipeName = tbPipe.Text;
			oraPipe1.Send(pipeMsgCol);
		}

		private void btReceive_Click(object sender, System.EventArgs e)
		{
			oraPipe2.PipeName = tbPipe.Text;
			// The returned collection is null-checked before its messages are logged.
			OraclePipeMessageCollection pipeMsgCol = oraPipe2.Receive();

			if (pipeMsgCol != null)
			{
				foreach(OraclePipeMessage msg in pipeMsgCol)
				{
					// Dates are written with the culture's short date pattern "d"; other values
					// use ToString, and each is followed by a space.
					if (msg.Type == OracleDbType.Date)
						tbLog.Text += ((DateTime)msg.Value).ToString("d") + " ";
					else
						tbLog.Text += msg.Value.ToString() + " ";
				}
			}
			// A line break ends every receive, even when nothing was returned, so each click adds
			// one log line.
			tbLog.Text += "\r\n";
		}
	}
}
