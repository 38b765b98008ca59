/*
 * Edits the dept table in two ways: through a grid bound to an adapter with a command builder, and
 * through a PL/SQL block that takes department names as a PL/SQL table parameter. Fill loads dept
 * into a table named "Table" and appends each dname to the text box, one per line, for the user to
 * edit. Execute passes those lines as the NameArr array to oraUpdateCommand. Update writes grid
 * edits back through the adapter, and Clear swaps in an empty DataSet. Both commands use the
 * connection given to the constructor.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Devart.Data.Oracle;

namespace Samples
{
  /// <summary>
	/// Summary description for PlSqlTableDemoControl.
	/// </summary>
	public class PlSqlTableDemoControl : BaseDemoControl
	{
		private Panel pnTop;
		private Button btUpdate;
		private Button btClear;
		private Button btFill;
		private Button btExecute;
		private TextBox tbDname;
		private Splitter splitter;
		private DataSet dataSet;
		private DataGrid dataGrid;
		private OracleCommand oraCommand;
		private OracleDataAdapter oraDataAdapter;
		private OracleCommand oraUpdateCommand;
		/// <summary>
		/// Generates the adapter's insert, update and delete commands from the SELECT;
		/// btUpdate_Click relies on them.
		/// </summary>
		private OracleCommandBuilder oraCommandBuilder;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public PlSqlTableDemoControl()
		{
			// Required for Windows.Forms Class Composition Designer support
			InitializeComponent();
		}

		/// <summary>
		/// Only binds the commands; no data is loaded until Fill is clicked.
		/// </summary>
		public PlSqlTableDemoControl(OracleConnection connection) : this()
		{
			oraCommand.Connection = connection;
			oraUpdateCommand.Connection = connection;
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
            this.pnTop = new System.Windows.Forms.Panel();
            this.btExecute = new System.Windows.Forms.Button();
            this.btUpdate = new System.Windows.Forms.Button();
            this.btClear = new System.Windows.Forms.Button();
            this.btFill = new System.Windows.Forms.Button();
            this.tbDname = new System.Windows.Forms.TextBox();
            this.splitter = new System.Windows.Forms.Splitter();
            this.dataSet = new System.Data.DataSet();
            this.dataGrid = new System.Windows.Forms.DataGrid();
            this.oraCommand = new Devart.Data.Oracle.OracleCommand();
            this.oraDataAdapter = new Devart.Data.Oracle.OracleDataAdapter();
            this.oraUpdateCommand = new Devart.Data.Oracle.OracleCommand();
            this.oraCommandBuilder = new Devart.Data.Oracle.OracleCommandBuilder();
            this.pnTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataSet)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // pnTop
            // 
            this.pnTop.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                this.btExecute,
                                                                                this.btUpdate,
                                                                                this.btClear,
                                                                                this.btFill});
            this.pnTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnTop.Name = "pnTop";
            this.pnTop.Size = new System.Drawing.Size(400, 24);
            this.pnTop.TabIndex = 2;
            // 
            // btExecute
            // 
            this.btExecute.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btExecute.Location = new System.Drawing.Point(296, 0);
            this.btExecute.Name = "btExecute";
            this.btExecute.TabIndex = 6;
            this.btExecute.Text = "Execute";
            this.btExecute.Click += new System.EventHandler(this.btExecute_Click);
            // 
            // btUpdate
            // 
            this.btUpdate.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btUpdate.Location = new System.Drawing.Point(152, 0);
            this.btUpdate.Name = "btUpdate";
            this.btUpdate.TabIndex = 2;
            this.btUpdate.Text = "Update";
            this.btUpdate.Click += new System.EventHandler(this.btUpdate_Click);
            // 
            // btClear
            // 
            this.btClear.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btClear.Location = new System.Drawing.Point(76, 0);
            this.btClear.Name = "btClear";
            this.btClear.TabIndex = 1;
            this.btClear.Text = "Clear";
            this.btClear.Click += new System.EventHandler(this.btClear_Click);
            // 
            // btFill
            // 
            this.btFill.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btFill.Name = "btFill";
            this.btFill.TabIndex = 0;
            this.btFill.Text = "Fill";
            this.btFill.Click += new System.EventHandler(this.btFill_Click);
            // 
            // tbDname
            // 
            this.tbDname.Dock = System.Windows.Forms.DockStyle.Top;
            this.tbDname.Location = new System.Drawing.Point(0, 24);
            this.tbDname.Multiline = true;
            this.tbDname.Name = "tbDname";
            this.tbDname.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbDname.Size = new System.Drawing.Size(400, 64);
            this.tbDname.TabIndex = 10;
            this.tbDname.Text = "";
            // 
            // splitter
            // 
            this.splitter.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitter.Location = new System.Drawing.Point(0, 88);
            this.splitter.Name = "splitter";
            this.splitter.Size = new System.Drawing.Size(400, 3);
            this.splitter.TabIndex = 11;
            this.splitter.TabStop = false;
            // 
            // dataSet
            // 
            this.dataSet.DataSetName = "NewDataSet";
            this.dataSet.Locale = new System.Globalization.CultureInfo("ru-RU");
            // 
            // dataGrid
            // 
            this.dataGrid.AllowNavigation = false;
            this.dataGrid.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dataGrid.CaptionVisible = false;
            this.dataGrid.DataMember = "";
            this.dataGrid.DataSource = this.dataSet;
            this.dataGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGrid.GridLineColor = System.Drawing.SystemColors.ActiveBorder;
            this.dataGrid.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGrid.Location = new System.Drawing.Point(0, 91);
            this.dataGrid.Name = "dataGrid";
            this.dataGrid.Size = new System.Drawing.Size(400, 189);
            this.dataGrid.TabIndex = 12;
            // 
            // oraCommand
            // 
            this.oraCommand.CommandText = "SELECT * FROM dept";
            this.oraCommand.Name = "oraCommand";
            this.oraCommand.Owner = this;
            // 
            // oraDataAdapter
            // 
            this.oraDataAdapter.SelectCommand = this.oraCommand;
            // 
            // oraUpdateCommand
            // 
            this.oraUpdateCommand.CommandText = "declare\n  i INTEGER;\nbegin\n  i:= 1;\n  for Rec in (SELECT DeptNo FROM Scott.Dept\n    WHERE RowNum <= 10 ORDER BY DeptNo)\n  loop\n    UPDATE Scott.Dept\n      SET DName = :NameArr(i)\n      WHERE DeptNo = Rec.DeptNo;\n    i:= i + 1;\n  end loop;\nend;";
            this.oraUpdateCommand.Name = "oraUpdateCommand";
            this.oraUpdateCommand.Parameters.Add(new Devart.Data.Oracle.OracleParameter("NameArr", Devart.Data.Oracle.OracleDbType.VarChar, 0, System.Data.ParameterDirection.Input, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
            this.oraUpdateCommand.Owner = this;
            // 
            // oraCommandBuilder
            // 
            this.oraCommandBuilder.DataAdapter = this.oraDataAdapter;
            this.oraCommandBuilder.UpdatingFields = "";
            // 
            // PlSqlTableDemoControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.dataGrid,
                                                                          this.splitter,
                                                                          this.tbDname,
                                                                          this.pnTop});
            this.Name = "PlSqlTableDemoControl";
            this.Size = new System.Drawing.Size(400, 280);
            this.pnTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataSet)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

		#region Control Events

		private void btFill_Click(object sender, EventArgs e)
		{
			// The table name "Table" is shared with btUpdate_Click and the loop below.
			oraDataAdapter.Fill(dataSet, "Table");
			dataGrid.DataMember = "Table";

			// Names are appended rather than replaced, so clicking Fill twice repeats them in the
			// text box.
			for (int i = 0; i < dataSet.Tables["Table"].Rows.Count; i++)
				tbDname.Text += dataSet.Tables["Table"].Rows[i]["dname"].ToString() + "\r\n";
		}

		private void btClear_Click(object sender, EventArgs e)
		{
			dataGrid.DataMember = string.Empty;
			// A new DataSet replaces the old one, and the grid is rebound because it still points
			// at the previous instance.
			dataSet = new DataSet();
			dataGrid.DataSource = dataSet;
			tbDname.Text = string.Empty;
		}

		// This method updates data in Oracle table.
		private void btUpdate_Click(object sender, EventArgs e)
		{
			// After Clear the DataSet has no tables, so there is nothing to write back.
			if (dataSet.Tables.Count != 0)
				oraDataAdapter.Update(dataSet, "Table");
		}

		/// <summary>
		/// Passes the text lines as the NameArr array. The PL/SQL block gives element i to the i-th
		/// department in DeptNo order, for at most 10 rows. Nothing is sent unless the text box holds
		/// at least as many lines as dept has rows.
		/// </summary>
		private void btExecute_Click(object sender, EventArgs e)
		{
			if (tbDname.Lines.Length == 0)
				return;
			// Get number of rows in dept Oracle table.
			int rowCount = 0;
			using (OracleCommand command = new OracleCommand("SELECT COUNT(*) FROM dept", oraCommand.Connection))
			{
				// The row count sets the array length, so only the first rowCount lines are sent.
				rowCount = Convert.ToInt32(command.ExecuteScalar());
			}
			// Fewer lines than rows send nothing as well.
			if (tbDname.Lines.Length < rowCount)
				return;

			// Create array.
			string[] newNameArr = new string[rowCount];
			// Set array items.
			for (int i = 0; i < rowCount; i++)
				newNameArr[i] = tbDname.Lines[i];
			// Set value of NameArr parameter as array.
			oraUpdateCommand.Parameters["NameArr"].Value = newNameArr;
			oraUpdateCommand.ExecuteNonQuery();
		}
		#endregion

	}
}
