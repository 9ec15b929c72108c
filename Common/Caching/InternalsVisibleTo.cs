using System.Runtime.CompilerServices;

// The tests open an outbox on a file of their own and ask the version rule directly.
[assembly: InternalsVisibleTo("FM.Tests")]
