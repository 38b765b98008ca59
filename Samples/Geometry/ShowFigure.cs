/*
 * Draws a two-dimensional SDO_GEOMETRY on a 15-unit grid and lets the user build one with mouse
 * clicks after picking a shape from the context menu. The Figure property copies geometries in and
 * out and shifts element offsets between one-based form outside and zero-based form inside, so
 * Paint and SaveFigure can index SdoOrdinate directly. Paint draws the axes first, which also sets
 * the pixel-per-unit scales, then walks the element-info triples. Mouse-down converts clicks to
 * grid units and passes them to SaveFigure, which grows the arrays, while mouse-move draws a
 * preview from the first click.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Samples;
using Devart.Data.Oracle;

namespace Samples.Geometry
{
	public class ShowFigure : System.Windows.Forms.UserControl
	{
		#region Fields

		private enum AddFigureOperation
		{
			None = 0,
			Point = 1,
			Line = 2,
			Rectangle = 3,
			Ellipse = 4,
			LinePolygon = 5,
			CurvePolygon = 6
		}

		private ContextMenu    contextMenu;
		private MenuItem       menuItem1;
		private MenuItem       menuItem2;
		private MenuItem       menuItem3;
		private MenuItem       menuItem4;
		private MenuItem       menuItem5;
		private MenuItem	   menuItem7;
		private MenuItem	   menuItem8;
		private MenuItem	   menuItem6;

		/// <summary>
		/// Holds the geometry being shown or built, with zero-based element offsets as set by the
		/// Figure setter and SaveFigure.
		/// </summary>
		private SdoGeometry    figure;
		/// <summary>
		/// Pixels per grid unit, recomputed on every paint and also used to turn clicks back into
		/// units.
		/// </summary>
		private decimal        scaleX;
		private decimal        scaleY;

		/// <summary>
		/// Comes from the current paint event, so the Draw helpers work only during Paint.
		/// </summary>
		Graphics graphics;
		Pen      pen;

		/// <summary>
		/// Tracks a compound polygon during Paint: after a 1005 or 2005 triple, the flag stays set
		/// until CompoundCount reaches CompoundLimit sub-elements.
		/// </summary>
		bool CompoundFlag;
		int  CompoundCount;
		int  CompoundLimit;

		AddFigureOperation operation;
		/// <summary>
		/// The first click of a two-click figure, or the last polygon vertex placed.
		/// </summary>
		int mouseX;
		int mouseY;
		bool buttonClicked;
		
		/// <summary>
		/// While set, further polygon clicks append ordinates to the open polygon element instead
		/// of adding a new element.
		/// </summary>
		bool polygonStarted;
		bool modified;

		private const string UnsupportedFormat = "Unsupported SDO_GEOMETRY format.";

		private System.ComponentModel.Container components = null;

		#endregion

		#region .ctor

		public ShowFigure()
		{
			InitializeComponent();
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
			this.contextMenu = new ContextMenu();
			this.menuItem1 = new MenuItem();
			this.menuItem2 = new MenuItem();
			this.menuItem3 = new MenuItem();
			this.menuItem4 = new MenuItem();
			this.menuItem5 = new MenuItem();
			this.menuItem6 = new MenuItem();
			this.menuItem7 = new MenuItem();
			this.menuItem8 = new MenuItem();
			this.contextMenu.MenuItems.AddRange(new MenuItem[]{this.menuItem1,this.menuItem2, this.menuItem3, this.menuItem4, this.menuItem5, this.menuItem6, this.menuItem7, this.menuItem8});

			//
			// menuItem1
			//
			this.menuItem1.Index = 0;
			this.menuItem1.Text = "Add Point ";
			this.menuItem1.Click += new EventHandler(menuItemsAdd_Click);
			//
			// menuItem2
			//
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "Add Line";
			this.menuItem2.Click += new EventHandler(menuItemsAdd_Click);
			//
			// menuItem3
			//
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "Add Rectangle";
			this.menuItem3.Click += new EventHandler(menuItemsAdd_Click);
			//
			// menuItem4
			//
			this.menuItem4.Index = 3;
			this.menuItem4.Text = "Add Elipse";
			this.menuItem4.Click += new EventHandler(menuItemsAdd_Click);
			//
			// menuItem5
			//
			this.menuItem5.Index = 4;
			this.menuItem5.Text = "Add Line Poligon";
			this.menuItem5.Click += new EventHandler(menuItemsAdd_Click);
			//
			// menuItem6
			//
			this.menuItem6.Index = 5;
			this.menuItem6.Text = "Add Curve Poligon";
			this.menuItem6.Click += new EventHandler(menuItemsAdd_Click);
			//
			// menuItem7
			//
			this.menuItem7.Index = 6;
			this.menuItem7.Text = "-";
			//
			// menuItem8
			//
			this.menuItem8.Index = 7;
			this.menuItem8.Text = "Clear All";
			this.menuItem8.Click += new System.EventHandler(this.Clear_Click);

			this.ContextMenu = contextMenu;			
			// 
			// ShowFigure
			// 
			this.Name = "ShowFigure";
			this.Size = new System.Drawing.Size(584, 280);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.ShowPicture_Paint);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ShowPicture_MouseMove);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ShowPicture_MouseDown);
		}
		#endregion

		private void ShowPicture_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			// Stored in fields for the Draw helpers. The pen is replaced on each paint and is also
			// used by the mouse-move preview.
			graphics = e.Graphics;
			if (pen != null)
				pen.Dispose();
			pen = new Pen(Color.Black, 1);

			// Must run before any figure drawing, because it sets the scales that ScalePoint uses.
			DrawSystemCoordinate(graphics);

			if (figure==null || figure.GetDims() != 2)
				return;

			if (figure.SdoElemInfo.Length == 0)
				DrawPoint(figure.SdoPoint.X, figure.SdoPoint.Y);
			else switch (figure.GetGType())
			{
				case 1:
				case 2:
				case 3:
				case 4:
					// Each element is a triple of ordinate offset, element type and
					// interpretation.
					for(int i = 0; i < figure.SdoElemInfo.Length/3; i++)
					{
						int pos = i*3;
						int point = (int)ElemInfo[pos];
						int elem  = (int)ElemInfo[pos + 1];
						int count = (int)ElemInfo[pos + 2];
						//compound polygon
						if (CompoundFlag)
						{
							// With a limit of 2, the first sub-element counts 1 and keeps the flag
							// set. The second reaches 2 and clears it before drawing, so the last
							// sub-element is not extended.
							CompoundCount++;
							if (CompoundCount >= CompoundLimit)
								CompoundFlag = false;
						}

						switch (elem) 
						{ 
							case 1:
								// Interpretation 0 or 1 draws one point, and a larger value draws
								// that many points.
								if (count <= 1)
									DrawPoints(point,1); 
								else
									DrawPoints(point,count); 
								break;
							case 2:	
								// Interpretation 1 draws only the first segment from the offset,
								// and 2 draws an arc through three vertices.
								if (count == 1) 
									DrawLine(point); 
								if (count == 2)
									DrawArc(point);
								break;
							case 1003:
							case 2003:
								switch (count) 
								{
									case 1:
									case 2:
										int pos_end;
										// The polygon ends where the next element starts, or at
										// the end of the ordinates if it is the last element.
										// Inside a compound polygon, adding 2 takes in one more
										// x,y pair, the vertex at the next start offset, so
										// consecutive sub-elements join.
										if ((figure.SdoElemInfo.Length/3 > i+1))
										{
											pos_end = (int)ElemInfo[(i+1)*3];
											//compound polygon
											if (CompoundFlag)
												pos_end += 2;
										}
										else
											pos_end = figure.SdoOrdinate.Length;
										if (count == 1) 
											DrawStraightPolygon(point, pos_end); 
										else 
											DrawCurvePolygon(point, pos_end); 
										break; 
									case 3: 
										DrawRect(point); 
										break;
									case 4: 
										DrawCircle(point); 
										break;
								}
								break;							
							case 4: 
								//unsupported format
								break;
								//compound polygon
							case 1005: 
							case 2005:
								// The header's interpretation is the number of sub-elements that
								// follow it.
								CompoundFlag = true;
								CompoundCount = 0;
								CompoundLimit = count;
								break;
							default: 
								throw new Exception(UnsupportedFormat);
						}
					}
					break;

				default: throw new Exception(UnsupportedFormat);
			}
		}

		/// <summary>
		/// Maps grid units to pixels with the origin at (20, Height - 20) and y pointing up. With
		/// scales 35 and 17 on a control 280 pixels high, (1, 1) maps to (55, 243).
		/// </summary>
		private Point ScalePoint(decimal x, decimal y)
		{
			return new Point((int) (x * scaleX + 20), (int) (Height - y*scaleY - 20));
		}

		/// <summary>
		/// Sizes are only scaled, with no offset or flip, so a rectangle grows right and down from
		/// its scaled top-left corner.
		/// </summary>
		private Size ScaleSize(decimal width, decimal height)
		{
			return new Size((int) (width * scaleX), (int) (height * scaleY));
		}

		private Rectangle ScaleRectangle(decimal x, decimal y, decimal width, decimal height)
		{
			return new Rectangle(ScalePoint(x, y), ScaleSize(width, height));
		}

		private void DrawPoint(decimal x, decimal y)
		{
			Point pt = ScalePoint(x, y);
			graphics.DrawRectangle(pen, pt.X, pt.Y, 1, 1);
		}

		/// <summary>
		/// Draws count x,y pairs starting at ordinate offset i.
		/// </summary>
		private void DrawPoints(int i, int count)
		{
			for(int j = 0; j < count; j++)
				DrawPoint(Ordinate[j*2 + i], Ordinate[j*2 + i + 1]);
		}

		private void DrawLine(int i)
		{
			graphics.DrawLine(pen, 
				ScalePoint(Ordinate[i], Ordinate[i + 1]), 
				ScalePoint(Ordinate[i + 2], Ordinate[i + 3]));
		}

		/// <summary>
		/// The box comes from three vertices: left from the middle x, top from the first y, width
		/// from the third x minus the middle x, and height twice the drop from the first y to the
		/// middle y. The arc then sweeps 270 degrees from 0.
		/// </summary>
		private void DrawArc(int i)
		{
			graphics.DrawArc(pen, ScaleRectangle(
				Ordinate[i + 2],
				Ordinate[i + 1], 
				Ordinate[i + 4] - Ordinate[i + 2], 
				2*(Ordinate[i + 1] - Ordinate[i + 3])
				),
				0,
				270);
		}

		/// <summary>
		/// The top-left corner uses the lower-left x and the upper-right y, because ScalePoint
		/// flips y. For corners (1,1) and (4,3) this gives ScaleRectangle(1, 3, 3, 2).
		/// </summary>
		private void DrawRect(int i)
		{
			graphics.DrawRectangle(pen, ScaleRectangle(
				Ordinate[i],
				Ordinate[i + 3],
				Ordinate[i + 2] - Ordinate[i],
				Ordinate[i + 3] - Ordinate[i + 1])
				);
		}

		/// <summary>
		/// Rebuilds the box from its bottom, right and top points. For (5,1), (7,2) and (5,3) it
		/// gets left 3, top 3, width 4 and height 2.
		/// </summary>
		private void DrawCircle(int i)
		{
			graphics.DrawEllipse(pen, ScaleRectangle(
				Ordinate[i] - (Ordinate[i + 2] - Ordinate[i]),
				Ordinate[i + 5],
				2*(Ordinate[i + 2] - Ordinate[i]),
				Ordinate[i + 5] - Ordinate[i + 1])
				);
		}

		/// <summary>
		/// Reads x,y pairs from posStart up to posEnd, so offsets 0 and 8 give four points, joined
		/// as open lines.
		/// </summary>
		private void DrawStraightPolygon(int posStart, int posEnd)
		{
			Point[] points = new Point[(posEnd - posStart)/2];
			for (int i=0; i<(posEnd - posStart)/2; i++)
				points[i] = ScalePoint(Ordinate[posStart + i*2],Ordinate[posStart + i*2 + 1]);
			graphics.DrawLines(pen, points);
		}

		/// <summary>
		/// Extracts points as DrawStraightPolygon does, but draws a cardinal spline through them.
		/// </summary>
		private void DrawCurvePolygon(int posStart, int posEnd)
		{
			Point[] points = new Point[(posEnd - posStart)/2];
			for (int i=0; i<(posEnd - posStart)/2; i++)
				points[i] = ScalePoint(Ordinate[posStart + i*2],Ordinate[posStart + i*2 + 1]);
			graphics.DrawCurve(pen, points);
		}

		private void DrawSystemCoordinate(Graphics graphics)
		{
			Pen axisPen = new Pen(Color.Blue, 1);
			Font font = new Font("Lucida Sans Unicode", 7);
			Brush brush = new SolidBrush(Color.Blue);

			// Divides the pixel span by 15 in integer arithmetic. A 584 by 280 control gives
			// 534/15 = 35 and 255/15 = 17.
			scaleX = (Width - 50)/15;
			scaleY = (Height - 25)/15;

			graphics.DrawLine(axisPen, 20, Height - 20, Width - 30, Height - 20); // x
			graphics.DrawLine(axisPen, 20, Height - 20, 20, 5); //y

			// Arrowheads at the ends of the x and y axes.
			graphics.DrawLine(axisPen, Width - 30, Height - 20, Width - 35, Height - 15);
			graphics.DrawLine(axisPen, Width - 30, Height - 20, Width - 35, Height - 25);

			graphics.DrawLine(axisPen, 20, 5, 25, 10);
			graphics.DrawLine(axisPen, 20, 5, 15, 10);

			for( int i = 1; i < 16; i++ )
			{
				// ScalePoint(i, i) gives both the x-tick position and the y-tick position for unit
				// i.
				Point pt = ScalePoint(i, i);

				graphics.DrawLine(axisPen, pt.X, Height - 15, pt.X, Height - 25);
				graphics.DrawString(i.ToString(), font, brush, pt.X - 5, Height - 15);

				graphics.DrawLine(axisPen, 15, pt.Y, 25, pt.Y);
				graphics.DrawString(i.ToString(), font, brush, 0, pt.Y - 7);
			}
			axisPen.Dispose();
			font.Dispose();
			brush.Dispose();
		}

		/// <summary>
		/// A clear counts as a change, so Modified is set.
		/// </summary>
		private void Clear_Click(object sender, System.EventArgs e)
		{
			Clear();
			Modified = true;
		}

		/// <summary>
		/// Only items 0 to 5 use this handler, so the menu index selects the operation, which the
		/// next left click carries out.
		/// </summary>
		private void menuItemsAdd_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem)sender;

			switch (item.Index)
			{
				case 0:
					operation = AddFigureOperation.Point;
					break;
				case 1:
					operation = AddFigureOperation.Line;
					break;
				case 2:
					operation = AddFigureOperation.Rectangle;
					break;
				case 3:
					operation = AddFigureOperation.Ellipse;
					break;
				case 4:
					operation = AddFigureOperation.LinePolygon;
					break;
				case 5:
					operation = AddFigureOperation.CurvePolygon;
					break;
			}

		}
		
		private void ShowPicture_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			MouseButtons button = e.Button;

			// The menu is removed while a figure is half drawn, so a right click ends the
			// operation rather than opening the menu.
			if (buttonClicked)
				this.ContextMenu = null;
			else 
				this.ContextMenu = contextMenu;

			// Clicks outside the axes' area are ignored, with no repaint.
			if (((e.X < 20) || (e.X > this.Width - 30) || (e.Y < 5) || (e.Y > this.Height - 20)))
				return;
			
			if (button == MouseButtons.Left)
			{
				decimal[] data;
				switch (operation)
				{
					case AddFigureOperation.Point:
						operation = AddFigureOperation.None;
						// Inverts ScalePoint: with scaleX 35, a click at X = 90 gives (90 - 20) /
						// 35 = 2 units.
						data = new decimal[2] {(e.X - 20)/scaleX, (Height - 20 - e.Y)/scaleY};
						SaveFigure(2001, 1, 1, data, false);
						break;
					case AddFigureOperation.Line:
						// The first click records the start, and the second saves a two-vertex
						// line and ends the operation.
						if (buttonClicked)
						{
							buttonClicked = false;
							operation = AddFigureOperation.None;
							data = new decimal[4] {(mouseX - 20)/scaleX, (Height - 20 - mouseY)/scaleY, (e.X - 20)/scaleX, (Height - 20 - e.Y)/scaleY};
							SaveFigure(2002, 2 ,1, data, false);
						}
						else
						{
							mouseX = e.X;
							mouseY = e.Y;
							buttonClicked = true;
						}
						break;
					case AddFigureOperation.Rectangle:
						if (buttonClicked)
						{
							buttonClicked = false;
							operation = AddFigureOperation.None;							
							// The first corner takes x from the first click and y from the second,
							// and the second corner the reverse. A drag from upper left to lower
							// right thus gives lower-left then upper-right, as DrawRect expects.
							data = new decimal[4] {(mouseX - 20)/scaleX, (Height - 20 - e.Y)/scaleY, (e.X - 20)/scaleX, (Height - 20 - mouseY)/scaleY};
							SaveFigure(2003, 1003, 3, data, false);
						}
						else
						{
							mouseX = e.X;
							mouseY = e.Y;
							buttonClicked = true;
						}
						break;
					case AddFigureOperation.Ellipse:
						if (buttonClicked)
						{
							buttonClicked = false;
							operation = AddFigureOperation.None;
							// Saves the drag box's bottom-middle, right-middle and top-middle
							// points as a circle element, from which DrawCircle rebuilds the box.
							data = new decimal[6] {(mouseX - 20 + (e.X - mouseX)/2)/scaleX, (Height - 20 - e.Y)/scaleY, (e.X - 20)/scaleX, (Height - 20 - mouseY - (e.Y - mouseY)/2)/scaleY, (mouseX - 20 + (e.X - mouseX)/2)/scaleX, (Height - 20 - mouseY)/scaleY};
							SaveFigure(2003, 1003, 4, data, false);
						}
						else
						{
							mouseX = e.X;
							mouseY = e.Y;
							buttonClicked = true;
						}
						break;
					case AddFigureOperation.CurvePolygon:
						if (!buttonClicked)
						{
							mouseX = e.X;
							mouseY = e.Y;
							buttonClicked = true;
						}
						else
						{
							// The first segment saves both of its vertices, and later clicks add
							// only the new vertex.
							if (!polygonStarted)
								data = new decimal[4] {(mouseX - 20)/scaleX, (Height - 20 - mouseY)/scaleY, (e.X - 20)/scaleX, (Height - 20 - e.Y)/scaleY};
							else
								data = new decimal[2] {(e.X - 20)/scaleX, (Height - 20 - e.Y)/scaleY};

							SaveFigure(2003, 1003, 2, data, true);

							// The new vertex becomes the start of the next segment and of the
							// preview line.
							mouseX = e.X;
							mouseY = e.Y;
						}
						break;
					// Follows the same sequence as the curve polygon, with interpretation 1 for
					// straight edges.
					case AddFigureOperation.LinePolygon:
						if (!buttonClicked)
						{
							mouseX = e.X;
							mouseY = e.Y;
							buttonClicked = true;
						}
						else
						{
							if (!polygonStarted)
								data = new decimal[4] {(mouseX - 20)/scaleX, (Height - 20 - mouseY)/scaleY, (e.X - 20)/scaleX, (Height - 20 - e.Y)/scaleY};
							else
								data = new decimal[2] {(e.X - 20)/scaleX, (Height - 20 - e.Y)/scaleY};

							SaveFigure(2003, 1003, 1, data, true);

							mouseX = e.X;
							mouseY = e.Y;
						}
						break;
				}
			}
			else
			{
				// Any other button cancels the operation and ends the open polygon, so the next
				// polygon starts a new element.
				operation = AddFigureOperation.None;
				buttonClicked = false;

				//polygons
				polygonStarted = false;
			}
			this.Refresh();
		}

		/// <summary>
		/// Drops the figure and leaves the Modified flag as it is.
		/// </summary>
		public void Clear()
		{
			figure = null;
			this.Invalidate();
		}

		private void ShowPicture_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (!buttonClicked)
				return;

			if (((e.X < 20) || (e.X > this.Width - 30) || (e.Y < 5) || (e.Y > this.Height - 20)))
				return;

			// Refresh repaints the figure at once, and the preview is then drawn on top, so each
			// move replaces the previous preview.
			using(Graphics graphics = CreateGraphics())
			{
				switch (operation)
				{
					case AddFigureOperation.Line:
					case AddFigureOperation.LinePolygon:
					case AddFigureOperation.CurvePolygon:
						this.Refresh();
						graphics.DrawLine(pen, mouseX, mouseY, e.X, e.Y);
						break;
					case AddFigureOperation.Rectangle:
						this.Refresh();
						graphics.DrawRectangle(pen, mouseX, mouseY, e.X - mouseX, e.Y - mouseY);
						break;
					case AddFigureOperation.Ellipse:
						// The ellipse preview is drawn only while dragging down and to the right.
						if ((e.X > mouseX) && (e.Y > mouseY))
						{
							this.Refresh();
							graphics.DrawEllipse(pen, mouseX, mouseY, e.X - mouseX, e.Y - mouseY);
						}
						break;
				}
			}
		}
		
		/// <summary>
		/// Adds the points as a new element, or appends them to the open polygon when bPol is set.
		/// A different gtype turns the figure into a 2004 collection.
		/// </summary>
		private void SaveFigure(int gtype, int elemType, int interpretation, decimal[] points, bool bPol)
		{
			Modified = true;
			int count = points.Length;

			if (figure != null)
			{
				//append new element to SDO_ELEM_INFO
				//polygon, not polygons
				if (figure.SdoElemInfo.Length == 0 && figure.SdoOrdinate.Length == 0 && figure.SdoPoint != null)
				{
					// The point and the new element make a collection.
					figure.SdoGType = 2004;
					figure.SdoSrid = 0;

					Point3D point = figure.SdoPoint;
					// The point becomes triple (0, 1, 1) over ordinates 0 and 1, and the new
					// element starts at offset 2. ElemInfo reads figure.SdoElemInfo, so the new
					// array must be assigned before it is filled.
					figure.SdoElemInfo = new decimal[6];
					ElemInfo[0] = 0;
					ElemInfo[1] = 1;
					ElemInfo[2] = 1;
					ElemInfo[3] = 2;
					ElemInfo[4] = elemType;
					ElemInfo[5] = interpretation;
					figure.SdoOrdinate = new decimal[2 + count];
					Ordinate[0] = point.X;
					Ordinate[1] = point.Y;
					//additional element
					for (int i = 0; i < count; i++)
						Ordinate[2 + i] = points[i];

					//polygon, not polygons
					if (bPol)
						polygonStarted = true;
				}
				else
				{
					//polygon, not polygons
					//append new element to SDO_ELEM_INFO
					if (!polygonStarted || !bPol)
					{

						// The new element starts at the current end of the ordinates, so after a
						// 4-value line an added point gets offset 4.
						int ElemInfoOldSize = figure.SdoElemInfo.Length;
						decimal[] newElemInfo = new decimal[ElemInfoOldSize + 3];
						figure.SdoElemInfo.CopyTo(newElemInfo, 0);
						figure.SdoElemInfo = newElemInfo;
						ElemInfo[ElemInfoOldSize] = figure.SdoOrdinate.Length;
						ElemInfo[ElemInfoOldSize + 1] = elemType;
						ElemInfo[ElemInfoOldSize + 2] = interpretation;

						//polygon, not polygons
						if (bPol)
							polygonStarted = true;
					}
					// An element of another kind makes the figure a collection.
					if (figure.SdoGType != gtype)
						figure.SdoGType = 2004;
					//append new element to SDO_ORDINATE
					int OrdinateOldSize = figure.SdoOrdinate.Length;
					decimal[] newOrdinate = new decimal[OrdinateOldSize + count];
					figure.SdoOrdinate.CopyTo(newOrdinate, 0);
					figure.SdoOrdinate = newOrdinate;
					for (int i = 0; i < count; i++)
						Ordinate[OrdinateOldSize + i] = points[i];
				}
			}
			else
			{
				//custom point array
				figure = new SdoGeometry();
				// The first element is one triple at offset 0, with no SdoPoint.
				figure.SdoGType = gtype;
				figure.SdoSrid = 0;
				figure.SdoPoint = null;
				figure.SdoElemInfo = new decimal[3];
				ElemInfo[0] = 0;
				ElemInfo[1] = elemType;
				ElemInfo[2] = interpretation;
				figure.SdoOrdinate = new decimal[count];
				for (int i = 0; i < count; i++)
					Ordinate[i] = points[i];

				//polygon, not polygons
				if (bPol)
					polygonStarted = true;
			}
		}

		#endregion

		#region Properties

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SdoGeometry Figure
		{
			get
			{
				// Returns a copy with one-based offsets, and sub-elements of compound polygons back
				// at type 2, so the control's own data is left unchanged. No figure gives null.
				if (figure == null)
					return null;
				SdoGeometry result = new SdoGeometry(figure);

				for (int i = 0; i < result.SdoElemInfo.Length/3; i++)
				{
                    // Offset 0 becomes 1 and offset 4 becomes 5.
                    result.SdoElemInfo[0 + i * 3] += 1;
					// A compound header's interpretation counts its sub-elements: with 3, the next
					// three triples get element type 2.
					if (result.SdoElemInfo[1 + i * 3] == 1005 || result.SdoElemInfo[1 + i * 3] == 2005)
						for (int k = i + 1; k < i + (int)result.SdoElemInfo[2 + i * 3] + 1; k++)
							result.SdoElemInfo[1 + k * 3] = 2;
				}
				return result;
			}
			set
			{
				// The control keeps its own copy, so the caller's geometry is left unchanged.
				figure = value == null ? null : new SdoGeometry(value);
				if (value != null && figure.SdoElemInfo.Length != 0)
				{
					for (int i = 0; i < figure.SdoElemInfo.Length/3; i++)
					{
						int offset = i*3;
						// Offsets become zero-based so they index SdoOrdinate directly.
						ElemInfo[offset] -= 1;
						// Sub-elements of type 4 become 2 and those of 1005 or 2005 become 1003,
						// so Paint draws each one through its line or polygon branch.
						switch((int)ElemInfo[offset + 1])
						{
							case 4:
								for(int j = i+1; j < i + (int)ElemInfo[offset + 2] + 1; j++)
									ElemInfo[1 + j*3] = 2;
								break;
							case 1005:
							case 2005:
								for(int k = i+1; k < i + (int)ElemInfo[offset + 2] + 1; k++)
									ElemInfo[1 + k*3] = 1003;
								break;
						}
					}
				}
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Modified
		{
			get { return modified; } 
			set { modified = value; }
		}

		/// <summary>
		/// Reads figure on every access, so it always sees the current arrays and needs a non-null
		/// figure.
		/// </summary>
		private decimal[] Ordinate
		{
			get { return figure.SdoOrdinate; }
		}

		private decimal[] ElemInfo
		{
			get { return figure.SdoElemInfo; }
		}

		#endregion
	}
}
