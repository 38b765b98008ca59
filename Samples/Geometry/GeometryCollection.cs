using System.Collections;

namespace Samples.Geometry
{
	/// <summary>
	/// SdoGeometry values in the order they were added.
	/// </summary>
	public class GeometryCollection : CollectionBase
	{
		public int Add(SdoGeometry geometry)
		{
			return List.Add(geometry);
		}

		public SdoGeometry this[int index]
		{
			get { return (SdoGeometry)List[index]; }
		}
	}
}
