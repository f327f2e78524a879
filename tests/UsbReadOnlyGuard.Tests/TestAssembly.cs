using Xunit;

// Mono's WinForms keeps one message loop state per process: the window tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
