// Stand-in assembly for the Android host: lets the host program drive the activity lifecycle.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AndroidHost")]
