// The tests (tests/Telvivex.Tests) call the add-in's own internal classes the way the add-in calls them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Telvivex.Tests")]
