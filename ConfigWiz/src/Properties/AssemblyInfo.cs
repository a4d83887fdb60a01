using System.Runtime.CompilerServices;

// The tests (tests/ConfigWizTests.cs) drive the wizard's pages in their own process.
[assembly: InternalsVisibleTo("DCAgent.Tests")]
