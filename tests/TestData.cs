using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
  /// <summary>
  /// New data files of the Oracle stand-in, one a test.
  /// </summary>
  static class TestData
  {
    public static string NewConnectionString()
    {
      string file = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N") + ".db");
      return "User Id=scott;Password=tiger;Server=" + file;
    }
  }
}
