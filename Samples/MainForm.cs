/*
 * Runs the samples' start form around one OracleConnection, which every sample control shares.
 * Connect and Disconnect open and close that connection, and only its StateChange handler switches
 * the buttons and the status text. Selecting a sample shows its texts and image and swaps its
 * cached control into pnControl. Create and Drop run that sample's script on the shared
 * connection.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Devart.Data.Oracle;

namespace Samples
{
	/// <summary>
	/// The start form: one connection, the list of samples and the control of the selected one.
	/// </summary>
	public class MainForm : Form
	{
		private Panel pnConnection;
		private Label lbConnection;
		private TextBox tbConnection;
		private Button btConnect;
		private Button btDisconnect;
		private ListBox lbDemos;
		private Panel pnDemo;
		private PictureBox pbImage;
		private TextBox tbDescription;
		private Button btCreate;
		private Button btDrop;
		private Panel pnControl;
		private StatusBar statusBar;
		private OracleConnection connection;

		[STAThread]
		public static void Main()
		{
			// The handler is attached before Run, so an exception thrown by a button's handler,
			// such as a failing Open, is shown in a message box instead of ending the program.
			Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
			Application.Run(new MainForm());
		}

		/// <summary>
		/// An error of a button's work is shown, and the program goes on.
		/// </summary>
		private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			MessageBox.Show(e.Exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public MainForm()
		{
			InitializeComponent();
			// The connection string is read from this box only when Connect is pressed, so the
			// user can edit it first.
			tbConnection.Text = "User Id=scott;Password=tiger;Server=" +
				Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "Samples.db");
			lbDemos.Items.AddRange(new object[] {new PlSqlTableDemo(), new QueueDemo(), new PipeDemo(), new GeometryDemo()});
			lbDemos.SelectedIndex = 0;
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.pnConnection = new System.Windows.Forms.Panel();
			this.lbConnection = new System.Windows.Forms.Label();
			this.tbConnection = new System.Windows.Forms.TextBox();
			this.btConnect = new System.Windows.Forms.Button();
			this.btDisconnect = new System.Windows.Forms.Button();
			this.lbDemos = new System.Windows.Forms.ListBox();
			this.pnDemo = new System.Windows.Forms.Panel();
			this.pbImage = new System.Windows.Forms.PictureBox();
			this.tbDescription = new System.Windows.Forms.TextBox();
			this.btCreate = new System.Windows.Forms.Button();
			this.btDrop = new System.Windows.Forms.Button();
			this.pnControl = new System.Windows.Forms.Panel();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.connection = new Devart.Data.Oracle.OracleConnection();
			this.pnConnection.SuspendLayout();
			this.pnDemo.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnConnection
			// 
			this.pnConnection.Controls.AddRange(new System.Windows.Forms.Control[] {
																					   this.tbConnection,
																					   this.lbConnection,
																					   this.btConnect,
																					   this.btDisconnect});
			this.pnConnection.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnConnection.Name = "pnConnection";
			this.pnConnection.Size = new System.Drawing.Size(720, 24);
			this.pnConnection.TabIndex = 0;
			// 
			// lbConnection
			// 
			this.lbConnection.Dock = System.Windows.Forms.DockStyle.Left;
			this.lbConnection.Name = "lbConnection";
			this.lbConnection.Size = new System.Drawing.Size(96, 24);
			this.lbConnection.Text = "Connection";
			this.lbConnection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tbConnection
			// 
			this.tbConnection.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbConnection.Name = "tbConnection";
			this.tbConnection.TabIndex = 1;
			// 
			// btConnect
			// 
			this.btConnect.Dock = System.Windows.Forms.DockStyle.Right;
			this.btConnect.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btConnect.Name = "btConnect";
			this.btConnect.TabIndex = 2;
			this.btConnect.Text = "Connect";
			this.btConnect.Click += new System.EventHandler(this.btConnect_Click);
			// 
			// btDisconnect
			// 
			this.btDisconnect.Dock = System.Windows.Forms.DockStyle.Right;
			this.btDisconnect.Enabled = false;
			this.btDisconnect.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btDisconnect.Name = "btDisconnect";
			this.btDisconnect.TabIndex = 3;
			this.btDisconnect.Text = "Disconnect";
			this.btDisconnect.Click += new System.EventHandler(this.btDisconnect_Click);
			// 
			// lbDemos
			// 
			this.lbDemos.Dock = System.Windows.Forms.DockStyle.Left;
			this.lbDemos.Name = "lbDemos";
			this.lbDemos.Size = new System.Drawing.Size(120, 440);
			this.lbDemos.TabIndex = 4;
			this.lbDemos.SelectedIndexChanged += new System.EventHandler(this.lbDemos_SelectedIndexChanged);
			// 
			// pnDemo
			// 
			this.pnDemo.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.tbDescription,
																				 this.pbImage,
																				 this.btCreate,
																				 this.btDrop});
			this.pnDemo.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnDemo.Name = "pnDemo";
			this.pnDemo.Size = new System.Drawing.Size(600, 48);
			this.pnDemo.TabIndex = 5;
			// 
			// pbImage
			// 
			this.pbImage.Dock = System.Windows.Forms.DockStyle.Left;
			this.pbImage.Name = "pbImage";
			this.pbImage.Size = new System.Drawing.Size(48, 48);
			this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			// 
			// tbDescription
			// 
			this.tbDescription.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbDescription.Multiline = true;
			this.tbDescription.Name = "tbDescription";
			this.tbDescription.ReadOnly = true;
			this.tbDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbDescription.TabIndex = 6;
			// 
			// btCreate
			// 
			this.btCreate.Dock = System.Windows.Forms.DockStyle.Right;
			this.btCreate.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCreate.Name = "btCreate";
			this.btCreate.TabIndex = 7;
			this.btCreate.Text = "Create";
			this.btCreate.Click += new System.EventHandler(this.btCreate_Click);
			// 
			// btDrop
			// 
			this.btDrop.Dock = System.Windows.Forms.DockStyle.Right;
			this.btDrop.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btDrop.Name = "btDrop";
			this.btDrop.TabIndex = 8;
			this.btDrop.Text = "Drop";
			this.btDrop.Click += new System.EventHandler(this.btDrop_Click);
			// 
			// pnControl
			// 
			this.pnControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnControl.Name = "pnControl";
			this.pnControl.TabIndex = 9;
			// 
			// statusBar
			// 
			this.statusBar.Name = "statusBar";
			this.statusBar.Text = "Disconnected";
			// 
			// connection
			// 
			this.connection.StateChange += new System.Data.StateChangeEventHandler(this.connection_StateChange);
			// 
			// MainForm
			// 
			this.ClientSize = new System.Drawing.Size(720, 480);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pnControl,
																		  this.pnDemo,
																		  this.lbDemos,
																		  this.pnConnection,
																		  this.statusBar});
			this.Name = "MainForm";
			this.Text = "Samples";
			this.pnConnection.ResumeLayout(false);
			this.pnDemo.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void btConnect_Click(object sender, EventArgs e)
		{
			connection.ConnectionString = tbConnection.Text;
			connection.Open();
		}

		private void btDisconnect_Click(object sender, EventArgs e)
		{
			connection.Close();
		}

		private void connection_StateChange(object sender, StateChangeEventArgs e)
		{
			// Any state other than Open, such as Closed or Broken, counts as disconnected.
			bool open = e.CurrentState == ConnectionState.Open;
			btConnect.Enabled = !open;
			btDisconnect.Enabled = open;
			statusBar.Text = open ? "Connected" : "Disconnected";
		}

		/// <summary>
		/// Shows the description and the control of the selected sample. Each sample keeps its
		/// control, which is made on the shared connection when the sample is first selected.
		/// </summary>
		private void lbDemos_SelectedIndexChanged(object sender, EventArgs e)
		{
			Demo demo = (Demo)lbDemos.SelectedItem;
			tbDescription.Text = demo.DescriptionFull;
			statusBar.Text = demo.DescriptionShort;
			pbImage.Image = demo.Image;
			// The connection is passed only on a sample's first selection; later calls return the
			// cached control.
			BaseDemoControl control = demo.GetControl(connection);
			control.Dock = DockStyle.Fill;
			// Removing the handler before adding it keeps exactly one subscription when a sample
			// is selected again. Removing a handler that is not attached does nothing.
			control.WriteStatus -= new EventHandler(demoControl_WriteStatus);
			control.WriteStatus += new EventHandler(demoControl_WriteStatus);
			// Clear takes the previous control off the panel without disposing it, so that sample
			// can show it again later.
			pnControl.Controls.Clear();
			pnControl.Controls.Add(control);
		}

		private void demoControl_WriteStatus(object sender, EventArgs e)
		{
			statusBar.Text = ((BaseDemoControl)sender).Status;
		}

		private void btCreate_Click(object sender, EventArgs e)
		{
			Execute(((Demo)lbDemos.SelectedItem).CreateSql);
		}

		private void btDrop_Click(object sender, EventArgs e)
		{
			Execute(((Demo)lbDemos.SelectedItem).DropSql);
		}

		/// <summary>
		/// Runs the script one statement at a time; statements end with a semicolon.
		/// </summary>
		private void Execute(string sql)
		{
			if (sql == null)
				return;
			// The script is split at every semicolon, so no statement may contain one. For
			// example, GeometryDemo's CreateSql gives four statements plus an empty trailing
			// piece, which the Trim check skips.
			foreach (string statement in sql.Split(';'))
				if (statement.Trim().Length != 0)
					using (OracleCommand command = new OracleCommand(statement.Trim(), connection))
						command.ExecuteNonQuery();
			// This line is reached only if every statement succeeded. On an exception, the
			// statements already run stay applied and the error goes to the ThreadException
			// handler.
			statusBar.Text = "Script done";
		}
	}
}
