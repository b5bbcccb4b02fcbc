using System.Runtime.CompilerServices;

// The wizard's model and steps are internal; the client tests drive them without WPF.
[assembly: InternalsVisibleTo("ObteZo.Client.Tests")]
