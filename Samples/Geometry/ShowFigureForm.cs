/*
 * Shows one geometry in a window filled by a ShowFigure control. The geometry is copied in through
 * the Figure property, and the control's ContextMenu is set to null.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Samples.Geometry
{
	public class ShowFigureForm : System.Windows.Forms.Form
	{
		#region Fields

		private ShowFigure showPicture1;
		private System.ComponentModel.Container components = null;

		#endregion

		#region .ctor

		public ShowFigureForm()
		{
		}

		public ShowFigureForm(SdoGeometry figure)
		{
			InitializeComponent();

            showPicture1.Figure = figure;
			//can't use menu in this class
			showPicture1.ContextMenu = null;
			ShowInTaskbar = false;
		}

		#endregion

		#region Methods

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.showPicture1 = new ShowFigure();
			this.SuspendLayout();
			// 
			// showPicture1
			// 
			this.showPicture1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.showPicture1.Name = "showPicture1";
			this.showPicture1.Size = new System.Drawing.Size(292, 273);
			this.showPicture1.TabIndex = 0;
			// 
			// ShowFigureForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.showPicture1});
			this.Name = "ShowFigureForm";
			this.Text = "ShowFigureForm";
			this.Resize += new System.EventHandler(this.ShowFigureForm_Resize);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Repaints on resize, so the axes and scales follow the new size.
		/// </summary>
		private void ShowFigureForm_Resize(object sender, System.EventArgs e)
		{
			Refresh();
		}

		#endregion
	}
}
