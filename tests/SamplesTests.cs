/*
 * Drives the samples WinForms program through its private fields by reflection: each test builds
 * MainForm with a fresh connection string, picks a demo in the list, presses buttons with
 * PerformClick and checks the controls and the database. Get reads a non-public instance field of
 * an object's runtime type, Click presses a button held in such a field, and Select sets the list
 * index, optionally connects and pumps messages before returning the control shown in the panel.
 * Dispose closes every open form, then the form's connection. Two tests work on report and
 * geometry figure classes directly, the latter through the figure's private mouse handler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Devart.Data.Oracle;
using CrystalDecisions.Windows.Forms;
using Samples;
using Samples.Crystal;
using Samples.Geometry;
using Xunit;

namespace Backend.Tests
{
  /// <summary>
  /// The samples program's jobs, each from its start form on a new data file.
  /// </summary>
  public class SamplesTests : IDisposable
  {
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own form.
    /// </summary>
    readonly MainForm form = new MainForm();

    public SamplesTests()
    {
      // The connection string is set before Show, so the connect button uses the new data file.
      Get<TextBox>(form, "tbConnection").Text = TestData.NewConnectionString();
      form.Show();
    }

    public void Dispose()
    {
      // The list is copied first because closing a form changes Application.OpenForms while it is
      // enumerated.
      foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
        f.Close();
      form.Dispose();
      Connection.Close();
    }

    /// <summary>
    /// GetField with these flags looks only at the runtime type's own non-public instance fields.
    /// </summary>
    static T Get<T>(object o, string field) =>
      (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    static void Click(object o, string button) => Get<Button>(o, button).PerformClick();

    OracleConnection Connection => Get<OracleConnection>(form, "connection");

    /// <summary>
    /// Runs on the form's connection, which must already be open.
    /// </summary>
    object Scalar(string sql) => new OracleCommand(sql, Connection).ExecuteScalar();

    /// <summary>
    /// With connect false, the demo is shown without a connection, as the Pipe test needs.
    /// </summary>
    T Select<T>(int index, bool connect = true) where T : BaseDemoControl
    {
      Get<ListBox>(form, "lbDemos").SelectedIndex = index;
      if (connect)
        Click(form, "btConnect");
      // Lets pending messages run so the panel holds the selected demo's control before it is
      // read.
      Application.DoEvents();
      return (T)Get<Panel>(form, "pnControl").Controls[0];
    }

    [Fact]
    public void StartListsTheDemosAndShowsEach()
    {
      Click(form, "btConnect");
      Assert.Equal(ConnectionState.Open, Connection.State);
      ListBox list = Get<ListBox>(form, "lbDemos");
      Assert.Equal(new[] { "PlSqlTable", "Queue", "Pipe", "Geometry" }, list.Items.Cast<Demo>().Select(d => d.Name));
      Type[] types = { typeof(PlSqlTableDemoControl), typeof(QueueDemoControl), typeof(PipeDemoControl), typeof(GeometryDemoControl) };
      for (int i = 0; i < types.Length; i++)
      {
        list.SelectedIndex = i;
        Assert.IsType(types[i], Get<Panel>(form, "pnControl").Controls.Cast<Control>().Single());
        Assert.Equal(((Demo)list.Items[i]).DescriptionFull, Get<TextBox>(form, "tbDescription").Text);
        // Only the second demo, Queue, shows an image.
        Assert.Equal(i == 1, Get<PictureBox>(form, "pbImage").Image != null);
      }
      Click(form, "btDisconnect");
      Assert.Equal(ConnectionState.Closed, Connection.State);
      Assert.Equal("Disconnected", Get<StatusBar>(form, "statusBar").Text);
    }

    [Fact]
    public void PlSqlTableFillsClearsUpdatesAndExecutes()
    {
      PlSqlTableDemoControl control = Select<PlSqlTableDemoControl>(0);
      DataGrid grid = Get<DataGrid>(control, "dataGrid");
      TextBox names = Get<TextBox>(control, "tbDname");
      Click(control, "btFill");
      DataSet dataSet = Get<DataSet>(control, "dataSet");
      // Fill binds the grid to the "Table" member and lists every DNAME in tbDname, each followed
      // by CRLF.
      Assert.Equal("Table", grid.DataMember);
      Assert.Equal(Convert.ToInt32(Scalar("SELECT COUNT(*) FROM DEPT")), dataSet.Tables["Table"].Rows.Count);
      Assert.Equal(string.Concat(dataSet.Tables["Table"].Rows.Cast<DataRow>().Select(r => r["DNAME"] + "\r\n")), names.Text);

      // Sets row 0, column 1; EndCurrentEdit commits the edit into the DataSet before the update
      // is sent.
      grid[0, 1] = "LAW";
      grid.BindingContext[dataSet, "Table"].EndCurrentEdit();
      Click(control, "btUpdate");
      Assert.Equal("LAW", Scalar("SELECT DNAME FROM DEPT WHERE DEPTNO = " + dataSet.Tables["Table"].Rows[0]["DEPTNO"]));

      Click(control, "btClear");
      Assert.Equal("", names.Text);
      // Clear leaves the grid bound to a DataSet with no tables.
      Assert.Empty(((DataSet)grid.DataSource).Tables);

      Click(control, "btFill");
      // Fewer lines than dept's rows send nothing.
      names.Lines = new[] { "BOOKS" };
      Click(control, "btExecute");
      Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM DEPT WHERE DNAME = 'BOOKS'")));
      // Four names, one per DEPT row; Execute writes them to the rows in DEPTNO order, which the
      // final comparison proves.
      names.Lines = new[] { "BOOKS", "LAB", "SHOP", "DOCKS" };
      Click(control, "btExecute");
      List<string> dept = new List<string>();
      using (OracleDataReader reader = new OracleCommand("SELECT DNAME FROM DEPT ORDER BY DEPTNO", Connection).ExecuteReader())
        while (reader.Read())
          dept.Add(reader.GetString(0));
      Assert.Equal(names.Lines, dept);
    }

    [Fact]
    public void ViewerShowsTheCachedReportsSections()
    {
      // CachedCrystalReport as the source yields a CrystalReport whose sections keep definition
      // order, Section6 at index 2 being the same object as the report's field.
      CrystalReportViewer viewer = new CrystalReportViewer { ReportSource = new CachedCrystalReport() };
      CrystalReport report = Assert.IsType<CrystalReport>(viewer.Report);
      Assert.Equal(new[] { "Section1", "Section2", "Section6", "Section3", "Section7", "Section4", "Section5" },
        report.ReportDefinition.Sections.Select(s => s.Name));
      Assert.Same(report.ReportDefinition.Sections[2], report.Section6);
    }

    [Fact]
    public void QueueCreatesTheTypeAndDequeuesInOrder()
    {
      QueueDemoControl control = Select<QueueDemoControl>(1);
      TextBox log = Get<TextBox>(control, "tbLog");
      // Enqueue fails until the main form's create button has made the queue's objects.
      Assert.Throws<OracleException>(() => Click(control, "btEnqueue"));
      Click(form, "btCreate");
      foreach (string[] message in new[] { new[] { "ann", "first" }, new[] { "bob", "second" } })
      {
        Get<TextBox>(control, "tbNickname").Text = message[0];
        Get<TextBox>(control, "tbText").Text = message[1];
        Click(control, "btEnqueue");
      }
      Click(control, "btDequeue");
      Click(control, "btDequeue");
      // Messages come out in enqueue order, each logged as nickname, a colon, a space and the
      // text.
      Assert.Equal("ann: first\r\nbob: second\r\n", log.Text);
      Click(control, "btDequeue");
      // A third dequeue on the now empty queue logs a line holding 25228.
      Assert.Contains("25228", log.Lines[2]);
    }

    [Fact]
    public void PipeSendsAndReceivesFromTheEmpGrid()
    {
      PipeDemoControl control = Select<PipeDemoControl>(2, false);
      DataGrid grid = Get<DataGrid>(control, "dgEmp");
      TextBox log = Get<TextBox>(control, "tbLog");
      // Without rows there is nothing to send.
      Click(control, "btSend");
      // Both sends run without a connection and with no rows, and neither throws.
      Click(control, "btSendRow");
      Click(form, "btConnect");
      DataTable emp = (DataTable)grid.DataSource;
      Assert.Equal(Convert.ToInt32(Scalar("SELECT COUNT(*) FROM EMP")), emp.Rows.Count);

      // Selects row 1's ENAME cell; a send then a receive logs that name followed by a space.
      grid.CurrentCell = new DataGridCell(1, emp.Columns["ENAME"].Ordinal);
      Click(control, "btSend");
      Click(control, "btReceive");
      Assert.Equal(emp.Rows[1]["ENAME"] + " \r\n", log.Text);

      Click(control, "btSendRow");
      Click(control, "btReceive");
      // Expected text for row 1: each value followed by a space, DBNull as "0" and a DateTime as
      // its short date.
      string row = string.Concat(emp.Rows[1].ItemArray.Select(v => (v is DBNull ? "0" : v is DateTime d ? d.ToString("d") : v.ToString()) + " "));
      Assert.Equal(emp.Rows[1]["ENAME"] + " \r\n" + row + "\r\n", log.Text);

      Stopwatch wait = Stopwatch.StartNew();
      Click(control, "btReceive");
      // A receive with nothing in the pipe waits, checked as at least 4.5 seconds, and then logs
      // an empty line.
      Assert.True(wait.Elapsed.TotalSeconds >= 4.5);
      Assert.EndsWith(row + "\r\n\r\n", log.Text);
      Click(control, "btClear");
      Assert.Equal("", log.Text);
    }

    [Fact]
    public void GeometrySavesADrawnRectangleAndShowsAll()
    {
      GeometryDemoControl control = Select<GeometryDemoControl>(3);
      // The main form's create button makes DEMO_GEOMETRY before the control fills from it.
      Click(form, "btCreate");
      Click(control, "btFill");
      int rows = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM DEMO_GEOMETRY"));
      Assert.Equal(rows, Get<DataSet>(control, "dataSet").Tables["DEMO_GEOMETRY"].Rows.Count);
      Assert.Equal("DEMO_GEOMETRY", Get<DataGrid>(control, "dataGrid").DataMember);

      ShowFigure picture = Get<ShowFigure>(control, "showPicture");
      picture.Refresh();
      // Picks the rectangle tool; the two mouse downs give its corners, at a quarter and a half of
      // the picture's size.
      Get<MenuItem>(picture, "menuItem3").PerformClick();
      MouseDown(picture, picture.Width / 4, picture.Height / 4);
      MouseDown(picture, picture.Width / 2, picture.Height / 2);
      SdoGeometry drawn = picture.Figure;
      // The row's empty geometry holds a point, so the rectangle makes a collection.
      Assert.Equal(2004m, drawn.SdoGType);
      Assert.Equal(new[] { 1m, 1m, 1m, 3m, 1003m, 3m }, drawn.SdoElemInfo);
      Click(control, "btUpdate");

      // Clear hides the picture, and a new Fill shows the figure read back from the table
      // unchanged.
      Click(control, "btClear");
      Assert.Equal("Result cleared", Get<StatusBar>(form, "statusBar").Text);
      Assert.False(picture.Visible);
      Click(control, "btFill");
      Assert.True(picture.Visible);
      Assert.Equal(drawn.SdoElemInfo, picture.Figure.SdoElemInfo);
      Assert.Equal(drawn.SdoOrdinate, picture.Figure.SdoOrdinate);

      // A modified picture saved on leaving its row goes to that row.
      Get<MenuItem>(picture, "menuItem1").PerformClick();
      MouseDown(picture, picture.Width / 3, picture.Height / 3);
      // The row change raises a modal message box; this timer's ticks run inside its message loop,
      // find the box by type name and answer Yes, so the save goes ahead.
      Timer answer = new Timer { Interval = 100 };
      answer.Tick += (s, e) =>
      {
        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
        {
          answer.Stop();
          f.DialogResult = DialogResult.Yes;
        }
      };
      answer.Start();
      Get<DataGrid>(control, "dataGrid").CurrentRowIndex = 1;
      // Only row ID 1 holds a geometry and row 2 still has none, so the save went to the row being
      // left.
      Assert.Equal(1m, Convert.ToDecimal(Scalar("SELECT ID FROM DEMO_GEOMETRY WHERE GEOMETRY_OBJECT IS NOT NULL")));
      Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM DEMO_GEOMETRY WHERE ID = 2 AND GEOMETRY_OBJECT IS NOT NULL")));

      Click(control, "btShow");
      // Show opens one ShowFigureForm for each row of the table.
      Assert.Equal(rows, Application.OpenForms.OfType<ShowFigureForm>().Count());
    }

    [Fact]
    public void FiguresKeepTheCallersGeometryAndStayValidWhenAdded()
    {
      // A compound polygon: a line and an arc.
      decimal[] compound = { 1, 1005, 2, 1, 2, 1, 3, 2, 2 };
      SdoGeometry given = new SdoGeometry(2003m, 0m, null, (decimal[])compound.Clone(), new decimal[] { 1, 1, 5, 1, 3, 5, 1, 1 });
      ShowFigureForm window = new ShowFigureForm(given);
      window.Show();
      ShowFigure picture = Get<ShowFigure>(window, "showPicture1");
      picture.Refresh();
      Assert.Equal(compound, given.SdoElemInfo);
      Assert.Equal(compound, picture.Figure.SdoElemInfo);

      // A line beside the polygon makes a collection.
      Get<MenuItem>(picture, "menuItem2").PerformClick();
      MouseDown(picture, 100, 100);
      MouseDown(picture, 150, 120);
      Assert.Equal(2004m, picture.Figure.SdoGType);

      // The ellipse's middle point lies halfway up the dragged box.
      Get<MenuItem>(picture, "menuItem4").PerformClick();
      MouseDown(picture, 100, 100);
      MouseDown(picture, 160, 160);
      decimal[] ellipse = picture.Figure.SdoOrdinate.Skip(picture.Figure.SdoOrdinate.Length - 6).ToArray();
      // The last six ordinates are three points; the middle point's second coordinate must be the
      // mean of the first and third, to ten decimal places.
      Assert.Equal(ellipse[1] + ellipse[5], 2 * ellipse[3], 10);

      // This item clears the figure to null.
      Get<MenuItem>(picture, "menuItem8").PerformClick();
      Assert.Null(picture.Figure);
    }

    /// <summary>
    /// Calls the figure's private mouse-down handler with a single left click at (x, y), as if the
    /// user clicked there.
    /// </summary>
    static void MouseDown(ShowFigure picture, int x, int y)
    {
      typeof(ShowFigure).GetMethod("ShowPicture_MouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(picture, new object[] { picture, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
    }
  }
}
