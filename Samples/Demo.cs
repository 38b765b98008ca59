using System.Data;
using System.Drawing;

namespace Samples
{
	/// <summary>
	/// A sample as the start form lists it: its name, descriptions, image, scripts and control.
	/// </summary>
	public abstract class Demo
	{
		private string name;
		private string descriptionShort;
		private string descriptionFull;
		private Image image;
		private BaseDemoControl control;

		protected Demo(string name, string descriptionShort, string descriptionFull)
		{
			this.name = name;
			this.descriptionShort = descriptionShort;
			this.descriptionFull = descriptionFull;
		}

		/// <summary>
		/// The image is read from this assembly's manifest resource of that name.
		/// </summary>
		protected Demo(string name, string descriptionShort, string descriptionFull, string imageName)
			: this(name, descriptionShort, descriptionFull)
		{
			image = Image.FromStream(typeof(Demo).Assembly.GetManifestResourceStream(imageName));
		}

		public string Name
		{
			get { return name; }
		}

		public string DescriptionShort
		{
			get { return descriptionShort; }
		}

		public string DescriptionFull
		{
			get { return descriptionFull; }
		}

		public Image Image
		{
			get { return image; }
		}

		/// <summary>
		/// Statements that make the sample's objects, each ending with a semicolon; null when it needs none.
		/// </summary>
		public virtual string CreateSql
		{
			get { return null; }
		}

		public virtual string DropSql
		{
			get { return null; }
		}

		/// <summary>
		/// The sample's control, made on the first call with that connection.
		/// </summary>
		public BaseDemoControl GetControl(IDbConnection connection)
		{
			if (control == null)
				control = CreateDemoControl(connection);
			return control;
		}

		protected abstract BaseDemoControl CreateDemoControl(IDbConnection connection);

		public override string ToString()
		{
			return name;
		}
	}
}
