using System.Runtime.CompilerServices;

// The Oracle provider derives from SyncConnection and overrides internal members; the tests call
// the internals directly.
[assembly: InternalsVisibleTo("Devart.Data.Oracle.Synchronization")]
[assembly: InternalsVisibleTo("Backend.Tests")]
