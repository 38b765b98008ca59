using System;
using System.Windows.Forms;
using Devart.Data.Oracle;

namespace Samples
{
	/// <summary>
	/// Enqueues MESSAGE objects on a queue of the connection's user and logs what is dequeued.
	/// </summary>
	public class QueueDemoControl : BaseDemoControl
	{
		private System.Windows.Forms.Panel topPanel;
		private System.Windows.Forms.TextBox tbNickname;
		private System.Windows.Forms.TextBox tbText;
		private System.Windows.Forms.Button btEnqueue;
		private System.Windows.Forms.Button btDequeue;
		private System.Windows.Forms.TextBox tbLog;
		private OracleConnection connection;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public QueueDemoControl()
		{
			// Required for Windows.Forms Class Composition Designer support
			InitializeComponent();
		}

		public QueueDemoControl(OracleConnection connection) : this()
		{
			this.connection = connection;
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
			this.topPanel = new System.Windows.Forms.Panel();
			this.tbNickname = new System.Windows.Forms.TextBox();
			this.tbText = new System.Windows.Forms.TextBox();
			this.btEnqueue = new System.Windows.Forms.Button();
			this.btDequeue = new System.Windows.Forms.Button();
			this.tbLog = new System.Windows.Forms.TextBox();
			this.topPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// topPanel
			// 
			this.topPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.tbText,
																				   this.tbNickname,
																				   this.btEnqueue,
																				   this.btDequeue});
			this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.topPanel.Name = "topPanel";
			this.topPanel.Size = new System.Drawing.Size(568, 24);
			this.topPanel.TabIndex = 0;
			// 
			// tbNickname
			// 
			this.tbNickname.Dock = System.Windows.Forms.DockStyle.Left;
			this.tbNickname.MaxLength = 15;
			this.tbNickname.Name = "tbNickname";
			this.tbNickname.Size = new System.Drawing.Size(100, 20);
			this.tbNickname.TabIndex = 1;
			this.tbNickname.Text = "scott";
			// 
			// tbText
			// 
			this.tbText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbText.MaxLength = 80;
			this.tbText.Name = "tbText";
			this.tbText.TabIndex = 2;
			this.tbText.Text = "Hello";
			// 
			// btEnqueue
			// 
			this.btEnqueue.Dock = System.Windows.Forms.DockStyle.Right;
			this.btEnqueue.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btEnqueue.Name = "btEnqueue";
			this.btEnqueue.Size = new System.Drawing.Size(75, 24);
			this.btEnqueue.TabIndex = 3;
			this.btEnqueue.Text = "Enqueue";
			this.btEnqueue.Click += new System.EventHandler(this.btEnqueue_Click);
			// 
			// btDequeue
			// 
			this.btDequeue.Dock = System.Windows.Forms.DockStyle.Right;
			this.btDequeue.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btDequeue.Name = "btDequeue";
			this.btDequeue.Size = new System.Drawing.Size(75, 24);
			this.btDequeue.TabIndex = 4;
			this.btDequeue.Text = "Dequeue";
			this.btDequeue.Click += new System.EventHandler(this.btDequeue_Click);
			// 
			// tbLog
			// 
			this.tbLog.BackColor = System.Drawing.Color.White;
			this.tbLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbLog.Multiline = true;
			this.tbLog.Name = "tbLog";
			this.tbLog.ReadOnly = true;
			this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbLog.TabIndex = 5;
			this.tbLog.Text = "";
			// 
			// QueueDemoControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.tbLog,
																		  this.topPanel});
			this.Name = "QueueDemoControl";
			this.Size = new System.Drawing.Size(568, 320);
			this.topPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The queue MESSAGE_QUEUE of the connection's user: an unqualified name is in the user's schema.
		/// </summary>
		private OracleQueue Queue
		{
			get { return new OracleQueue("MESSAGE_QUEUE", connection); }
		}

		private void btEnqueue_Click(object sender, System.EventArgs e)
		{
			OracleObject message = new OracleObject("MESSAGE", connection);
			message["NICKNAME"] = tbNickname.Text;
			message["MESTEXT"] = tbText.Text;
			Queue.Enqueue(message);
		}

		/// <summary>
		/// Writes the nickname and text of the next message, or the error when the queue is empty.
		/// </summary>
		private void btDequeue_Click(object sender, System.EventArgs e)
		{
			try
			{
				OracleObject message = Queue.Dequeue().ObjectPayload;
				tbLog.Text += message["NICKNAME"] + ": " + message["MESTEXT"] + "\r\n";
			}
			catch (OracleException ex) when (ex.Code == 25228)
			{
				tbLog.Text += ex.Message + "\r\n";
			}
		}
	}
}
