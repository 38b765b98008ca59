/*
 * Shows rows of the DEMO_GEOMETRY table in a grid, draws the SDO_GEOMETRY value of the selected
 * row, and reads and writes those values through GeometryHelpers. Fill loads only ID and
 * DESCRIPTION into the DataSet. Each change of the current row then runs a separate query by ID,
 * and GeometryHelpers turns its result into SdoGeometry objects for the picture. Update saves grid
 * edits through the adapter, then writes the picture's figure to the GEOMETRY_OBJECT column with
 * its own UPDATE. The curID field and showPicture.Modified carry the shown row and its unsaved
 * state from a selection change to the save it can trigger.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;
using Devart.Data.Oracle;

namespace Samples.Geometry
{
	/// <summary>
	/// Geometry demo control.
	/// </summary>
	public class GeometryDemoControl : BaseDemoControl
	{
	    private System.Windows.Forms.Panel topPanel;
        private System.Windows.Forms.Button btUpdate;
        private System.Windows.Forms.Button btClear;
        private System.Windows.Forms.Button btFill;
        private System.Windows.Forms.Button btShow;
        private System.Data.DataSet dataSet;
        private System.Windows.Forms.DataGrid dataGrid;
        private System.Windows.Forms.Splitter splitter;
        private System.Windows.Forms.Panel pnClient;
        private Samples.Geometry.ShowFigure showPicture;
        /// <summary>
        /// This command selects only ID and DESCRIPTION for the adapter, and its Connection is the
        /// one every handler and helper call in this control uses.
        /// </summary>
        private Devart.Data.Oracle.OracleCommand oraCommand;
        private Devart.Data.Oracle.OracleDataAdapter oraDataAdapter;
        private Devart.Data.Oracle.OracleCommandBuilder oraCommandBuilder;
        
        /// <summary>
        /// ID of the row whose geometry was last loaded into the picture; when the selection moves
        /// with unsaved changes, the save goes to this ID and not to the newly current row.
        /// </summary>
        private decimal curID;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Geometry demo control constructor.
        /// </summary>
		public GeometryDemoControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

		}

        /// <summary>
        /// Geometry demo control constructor.
        /// </summary>
        public GeometryDemoControl(OracleConnection connection) : this()
        {
            // The parameterless constructor assigns no connection, so this overload is the one
            // that gives the handlers something to work with.
            this.oraCommand.Connection = connection;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit Dispose, not when called from a
            // finalizer.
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
            this.topPanel = new System.Windows.Forms.Panel();
            this.btShow = new System.Windows.Forms.Button();
            this.btUpdate = new System.Windows.Forms.Button();
            this.btClear = new System.Windows.Forms.Button();
            this.btFill = new System.Windows.Forms.Button();
            this.dataSet = new System.Data.DataSet();
            this.dataGrid = new System.Windows.Forms.DataGrid();
            this.splitter = new System.Windows.Forms.Splitter();
            this.pnClient = new System.Windows.Forms.Panel();
            this.showPicture = new Samples.Geometry.ShowFigure();
            this.oraCommand = new Devart.Data.Oracle.OracleCommand();
            this.oraDataAdapter = new Devart.Data.Oracle.OracleDataAdapter();
            this.oraCommandBuilder = new Devart.Data.Oracle.OracleCommandBuilder();
            this.topPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataSet)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).BeginInit();
            this.pnClient.SuspendLayout();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                   this.btShow,
                                                                                   this.btUpdate,
                                                                                   this.btClear,
                                                                                   this.btFill});
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Name = "topPanel";
            this.topPanel.Size = new System.Drawing.Size(552, 24);
            this.topPanel.TabIndex = 18;
            // 
            // btShow
            // 
            this.btShow.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btShow.Location = new System.Drawing.Point(330, 0);
            this.btShow.Name = "btShow";
            this.btShow.TabIndex = 5;
            this.btShow.Text = "Show All !";
            this.btShow.Click += new System.EventHandler(this.btShow_Click);
            // 
            // btUpdate
            // 
            this.btUpdate.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btUpdate.Location = new System.Drawing.Point(152, 0);
            this.btUpdate.Name = "btUpdate";
            this.btUpdate.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.btUpdate.TabIndex = 4;
            this.btUpdate.Text = "Update";
            this.btUpdate.Click += new System.EventHandler(this.btUpdate_Click);
            // 
            // btClear
            // 
            this.btClear.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btClear.Location = new System.Drawing.Point(76, 0);
            this.btClear.Name = "btClear";
            this.btClear.TabIndex = 3;
            this.btClear.Text = "Clear";
            this.btClear.Click += new System.EventHandler(this.btClear_Click);
            // 
            // btFill
            // 
            this.btFill.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btFill.Name = "btFill";
            this.btFill.TabIndex = 2;
            this.btFill.Text = "Fill";
            this.btFill.Click += new System.EventHandler(this.btFill_Click);
            // 
            // dataSet
            // 
            this.dataSet.DataSetName = "NewDataSet";
            this.dataSet.Locale = new System.Globalization.CultureInfo("en-US");
            // 
            // dataGrid
            // 
            this.dataGrid.AllowNavigation = false;
            this.dataGrid.AllowSorting = false;
            this.dataGrid.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dataGrid.CaptionVisible = false;
            this.dataGrid.DataMember = "";
            this.dataGrid.DataSource = this.dataSet;
            this.dataGrid.Dock = System.Windows.Forms.DockStyle.Top;
            this.dataGrid.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGrid.Location = new System.Drawing.Point(0, 24);
            this.dataGrid.Name = "dataGrid";
            this.dataGrid.Size = new System.Drawing.Size(552, 96);
            this.dataGrid.TabIndex = 19;
            this.dataGrid.CurrentCellChanged += new System.EventHandler(this.dataGrid_CurrentCellChanged);
            // 
            // splitter
            // 
            this.splitter.Cursor = System.Windows.Forms.Cursors.HSplit;
            this.splitter.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitter.Location = new System.Drawing.Point(0, 120);
            this.splitter.MinExtra = 70;
            this.splitter.MinSize = 70;
            this.splitter.Name = "splitter";
            this.splitter.Size = new System.Drawing.Size(552, 3);
            this.splitter.TabIndex = 22;
            this.splitter.TabStop = false;
            this.splitter.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitter_SplitterMoved);
            // 
            // pnClient
            // 
            this.pnClient.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnClient.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                   this.showPicture});
            this.pnClient.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnClient.Location = new System.Drawing.Point(0, 123);
            this.pnClient.Name = "pnClient";
            this.pnClient.Size = new System.Drawing.Size(552, 293);
            this.pnClient.TabIndex = 23;
            // 
            // showPicture
            // 
            this.showPicture.Dock = System.Windows.Forms.DockStyle.Fill;
            this.showPicture.Name = "showPicture";
            this.showPicture.Size = new System.Drawing.Size(548, 289);
            this.showPicture.TabIndex = 0;
            // 
            // oraCommand
            // 
            this.oraCommand.CommandText = "SELECT ID,DESCRIPTION FROM DEMO_GEOMETRY";
            this.oraCommand.Name = "oraCommand";
            this.oraCommand.Owner = this;
            // 
            // oraDataAdapter
            // 
            this.oraDataAdapter.MissingSchemaAction = System.Data.MissingSchemaAction.AddWithKey;
            this.oraDataAdapter.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] {
                                                                                                     new System.Data.Common.DataTableMapping("Table", "DEMO_GEOMETRY", new System.Data.Common.DataColumnMapping[] {
                                                                                                                                                                                                       new System.Data.Common.DataColumnMapping("ID_GEOMETRY", "ID_GEOMETRY"),
                                                                                                                                                                                                       new System.Data.Common.DataColumnMapping("GEOMETRY_OBJ", "GEOMETRY_OBJ")})});
            this.oraDataAdapter.SelectCommand = this.oraCommand;
            this.oraCommandBuilder.DataAdapter = this.oraDataAdapter;
            this.oraCommandBuilder.UpdatingFields = "";
            // 
            // GeometryDemoControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.pnClient,
                                                                          this.splitter,
                                                                          this.dataGrid,
                                                                          this.topPanel});
            this.Name = "GeometryDemoControl";
            this.Size = new System.Drawing.Size(552, 416);
            this.Resize += new System.EventHandler(this.GeometryDemoControl_Resize);
            this.topPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataSet)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).EndInit();
            this.pnClient.ResumeLayout(false);
            this.ResumeLayout(false);
		}
		#endregion
        #region EventHandlers

        /// <summary>
        /// Repaints the whole control, picture included, at its new size.
        /// </summary>
        private void GeometryDemoControl_Resize(object sender, System.EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Repaints so the picture panel is redrawn at the height left after the splitter moved.
        /// </summary>
        private void splitter_SplitterMoved(object sender, System.Windows.Forms.SplitterEventArgs e)
        {
            Refresh();
        }

        private void btFill_Click(object sender, System.EventArgs e)
        {
            // Fill needs a connection that is already open; unlike a selection change, it does not
            // open one itself.
            if (oraCommand.Connection.State != ConnectionState.Open)
            {
                MessageBox.Show(@"Connection must be opened.", @"Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // With AddWithKey on the adapter, the first Fill also creates the columns and primary
            // key, so later fills refresh existing rows by key instead of adding duplicates.
            oraDataAdapter.Fill(dataSet, "DEMO_GEOMETRY");

            dataGrid.DataSource = dataSet;
            // Binding to the named table makes BindingContext[dataSet, "DEMO_GEOMETRY"] the
            // currency manager that UpdateShowPicture and btUpdate_Click read the current row
            // from.
            dataGrid.DataMember = "DEMO_GEOMETRY";

            // Loads the picture for whichever row is current after the fill.
            UpdateShowPicture();
        }

        private void UpdateShowPicture()
        {
            // The status is reset first, so if the table has not been filled an empty status is
            // written.
            status = string.Empty;
            DataTable dataTable = dataSet.Tables["DEMO_GEOMETRY"];
            if (dataTable != null)
            {
                // The current row comes from the binding's currency manager, so it follows the
                // grid selection.
                DataRowView rowView = (DataRowView)this.BindingContext[dataSet, "DEMO_GEOMETRY"].Current;
                if (rowView["DESCRIPTION"] == DBNull.Value)
                    status = "New";
                else
                    status = (string)rowView["DESCRIPTION"];

                // A row added in the grid and not yet saved has no ID; its picture is cleared and
                // the method returns without writing the status.
                if (rowView["ID"] != DBNull.Value)
                    curID = (decimal)rowView["ID"];
                else
                {
                    this.showPicture.Clear();
                    return;
                }

                // The DataSet holds no geometry column, so the geometry is read with a separate
                // query for this one row.
                OracleCommand command = new OracleCommand("SELECT * FROM DEMO_GEOMETRY WHERE ID = :IDENT", this.oraCommand.Connection);

                command.Parameters.Add("IDENT", OracleDbType.Number).Value = this.curID;                
                GeometryCollection geometries = GeometryHelpers.ReadGeometryCollection(command, "GEOMETRY_OBJECT");
                // Only the first geometry is shown; a query that matches no row clears the
                // picture.
                if (geometries.Count > 0)
                {
                    this.showPicture.Figure = geometries[0];
                    this.showPicture.Visible = true;
                    this.showPicture.Refresh();
                }
                else
                {
                    this.showPicture.Clear();
                }
            }

            OnWriteStatus();

        }

        private void btClear_Click(object sender, System.EventArgs e)
        {
            DataTable dataTable = dataSet.Tables["DEMO_GEOMETRY"];
            // The DataSet is replaced only when the table exists, so clearing before any fill does
            // nothing.
            if (dataTable != null)
            {
                status = "Result cleared";
                OnWriteStatus();
                dataGrid.DataMember = string.Empty;
                // A new empty DataSet replaces the filled one, so the next Fill builds its table
                // and schema from scratch.
                dataSet = new DataSet();
                this.showPicture.Visible = false;
            }
        }

        private void btShow_Click(object sender, System.EventArgs e)
        {
            if (oraCommand.Connection.State != ConnectionState.Open)
            {
                MessageBox.Show(@"Connection must be opened.", @"Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Reads every row's geometry at once, independent of the grid and the DataSet.
            OracleCommand command = new OracleCommand("SELECT * FROM DEMO_GEOMETRY", this.oraCommand.Connection);

            GeometryCollection geometries = GeometryHelpers.ReadGeometryCollection(command, "GEOMETRY_OBJECT");

            if (geometries != null)
            {
                // Each row gets its own non-modal window, so a table of five rows opens five
                // windows.
                foreach (SdoGeometry geometry in geometries)
                {
                    ShowFigureForm form = new ShowFigureForm(geometry);
                    form.Show();
                }
            }
        }

        private void dataGrid_CurrentCellChanged(object sender, System.EventArgs e)
        {
            // Runs before the new row is loaded, while curID and the picture still belong to the
            // previously shown row.
            if (this.showPicture.Modified)
                if (MessageBox.Show("Picture is modified.\nSave changes ?", "Confirmation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // A null sender makes btUpdate_Click write the geometry to curID, the previous
                    // row, instead of the row just selected.
                    this.btUpdate_Click(null, null);
                }
                else this.showPicture.Modified = false;
            // Opens the connection, unless it is open already, before the newly selected row is
            // read.
            if (this.oraCommand.Connection.State != ConnectionState.Open)
                this.oraCommand.Connection.Open();
            this.UpdateShowPicture();
        }

        private void btUpdate_Click(object sender, System.EventArgs e)
        {
            if (oraCommand.Connection.State != ConnectionState.Open)
            {
                MessageBox.Show(@"Connection must be opened.", @"Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The modified flag is cleared before saving; if either save below throws, the flag
            // stays cleared.
            this.showPicture.Modified = false;
            // The current row is read before Update so that its ID is the one the geometry is
            // written to. Called on a change of selection (no sender), the current row is already
            // the new one, so the geometry goes to curID, the row whose picture was shown.
            DataRowView currentRowView = (DataRowView)this.BindingContext[dataSet, "DEMO_GEOMETRY"].Current;
            // Saves grid edits to ID and DESCRIPTION through the statements oraCommandBuilder
            // builds; the geometry is not in the DataSet and is written next.
            oraDataAdapter.Update(dataSet, "DEMO_GEOMETRY");

            GeometryHelpers.UpdateDataBase(this.showPicture.Figure, oraCommand.Connection,
                "DEMO_GEOMETRY", "GEOMETRY_OBJECT", sender == null ? curID : (decimal)currentRowView["ID"]);
        }
    }
    #endregion




    #region GeometryHelpers
    /// <summary>
    /// Helpers to read and write SDO_GEOMETRY values.
    /// </summary>
    public sealed class GeometryHelpers
    {
        /// <summary>
        /// The class offers only static methods, so no instance is ever needed.
        /// </summary>
        private GeometryHelpers() { }

        /// <summary>
        /// Read SdoGeometry objects by executing a command
        /// </summary>
        public static GeometryCollection ReadGeometryCollection(OracleCommand command, string fieldName)
        {
            // The reader opened here is closed by the overload below once its rows are read.
            return ReadGeometryCollection(command.ExecuteReader(), fieldName);
        }

        /// <summary>
        /// Read SdoGeometry from DataReader
        /// </summary>
        public static GeometryCollection ReadGeometryCollection(OracleDataReader reader, string fieldName)
        {
            GeometryCollection result = new GeometryCollection();
            // The column is looked up once by name, so a name missing from the result throws here
            // before any row is read.
            int objOrd = reader.GetOrdinal(fieldName);
            try
            {
                while (reader.Read())
                {
                    result.Add(ReadGeometryObject(reader.GetOracleObject(objOrd)));
                }
            }
            finally
            {
                // Closing in finally releases the reader even when converting a row throws.
                reader.Close();
            }

            return result;
        }

        public  static SdoGeometry ReadGeometryObject(OracleObject geometryObj)
        {
            // A null geometry gives a default SdoGeometry whose point is at the origin, not null,
            // with GType 0 and empty arrays.
            if (geometryObj.IsNull) return new SdoGeometry();
            
            Point3D point;
            decimal[] elemInfo, ordinate;

            // SDO_POINT can be a database null or a null object; either way the point stays null,
            // unlike the origin that the parameterless SdoGeometry gives.
            if (geometryObj["SDO_POINT"] == DBNull.Value || ((OracleObject)geometryObj["SDO_POINT"]).IsNull)
                point = null;
            else
            {
                OracleObject pointObj = (OracleObject)geometryObj["SDO_POINT"];
                // A missing Z is read as 0, so writing this point back stores 0 instead of null.
                if (pointObj.GetOracleValue("Z") == DBNull.Value)
                    point = new Point3D((decimal)pointObj["X"], (decimal)pointObj["Y"], 0m);
                else
                    point = new Point3D((decimal)pointObj["X"], (decimal)pointObj["Y"], (decimal)pointObj["Z"]);
            }

            // Null arrays become zero-length arrays, so callers can use Length without a null
            // check.
            if (geometryObj["SDO_ELEM_INFO"] != DBNull.Value)
            {
                OracleArray arr = (OracleArray)geometryObj["SDO_ELEM_INFO"];
                elemInfo = new decimal[arr.Count];
                for (int i = 0; i < arr.Count; i++)
                    elemInfo[i] = (decimal)arr[i];
            }
            else elemInfo = new decimal[0];

            if (geometryObj["SDO_ORDINATES"] != DBNull.Value)
            {
                OracleArray arr = (OracleArray)geometryObj["SDO_ORDINATES"];
                ordinate = new decimal[arr.Count];
                for (int i = 0; i < arr.Count; i++)
                    ordinate[i] = (decimal)arr[i];
            }
            else ordinate = new decimal[0];

            // A null SDO_SRID is read as 0, and UpdateDataBase turns 0 back into null, so the two
            // methods round-trip it.
            if (geometryObj.GetOracleValue("SDO_SRID") != DBNull.Value)
                return new SdoGeometry((decimal)geometryObj["SDO_GTYPE"], (decimal)geometryObj["SDO_SRID"], point, elemInfo, ordinate);
            else
                return new SdoGeometry((decimal)geometryObj["SDO_GTYPE"], 0m, point, elemInfo, ordinate);
            
        }


        /// <summary>
        /// Builds an MDSYS.SDO_GEOMETRY object from figure and writes it to the row whose ID
        /// matches; TableName DEMO_GEOMETRY and FieldName GEOMETRY_OBJECT give UPDATE DEMO_GEOMETRY
        /// SET GEOMETRY_OBJECT = :OBJ WHERE ID = :IDENT. The affected-row count is not checked, so
        /// an ID with no row changes nothing and raises no error.
        /// </summary>
        public static void UpdateDataBase(SdoGeometry figure, OracleConnection oraConnection, 
            string TableName, string FieldName, decimal ID)
        {

            OracleObject geometryObj ;
            OracleObject pointObj;
            OracleArray elementArray;
            OracleArray valueArray;
            try
            {
                if (oraConnection.State != ConnectionState.Open)
                    oraConnection.Open();

                // The object and array instances are created by type name against the open
                // connection; an OracleException here closes the connection before it is rethrown.
                geometryObj = new OracleObject("MDSYS.SDO_GEOMETRY", oraConnection);
                pointObj = new OracleObject("MDSYS.SDO_POINT_TYPE", oraConnection);
                elementArray = new OracleArray("MDSYS.SDO_ELEM_INFO_ARRAY", oraConnection);
                valueArray = new OracleArray("MDSYS.SDO_ORDINATE_ARRAY", oraConnection);                
            }
            catch(OracleException E)
            {
                oraConnection.Close();
                throw(E);
            }

            // A null figure binds a null parameter, so the column is set to NULL.
            if (figure == null) geometryObj = null;
            else
            {
                geometryObj["SDO_GTYPE"] = figure.SdoGType;
                if (figure.SdoSrid != 0) geometryObj["SDO_SRID"] = figure.SdoSrid;
                else geometryObj["SDO_SRID"] = null;
                if (figure.SdoPoint != null)
                {
                    pointObj["X"] = figure.SdoPoint.X;
                    pointObj["Y"] = figure.SdoPoint.Y;
                    // Z is written in every case, so a point read without Z goes back with Z = 0.
                    pointObj["Z"] = figure.SdoPoint.Z;
                    geometryObj["SDO_POINT"] = pointObj;
                }
                else geometryObj["SDO_POINT"] = null;
                if (figure.SdoElemInfo == null) geometryObj["SDO_ELEM_INFO"] = null;
                else
                {
                    foreach (decimal I in figure.SdoElemInfo) elementArray.Add(I);
                    geometryObj["SDO_ELEM_INFO"] = elementArray;
                }
                if (figure.SdoOrdinate == null) geometryObj["SDO_ORDINATES"] = null;
                else
                {
                    foreach (decimal I in figure.SdoOrdinate) valueArray.Add(I);
                    geometryObj["SDO_ORDINATES"] = valueArray;

                }
            }

            OracleCommand command = new OracleCommand();
            command.Connection = oraConnection;
            command.CommandText = string.Format("UPDATE {0} SET {1} = :OBJ WHERE ID = :IDENT",TableName,FieldName);
            command.Parameters.Add("OBJ", OracleDbType.Object).Value = geometryObj;
            command.Parameters.Add("IDENT", OracleDbType.Number).Value = ID;
            // Execute the command
            command.ExecuteNonQuery();
        }
    }
    #endregion
}
