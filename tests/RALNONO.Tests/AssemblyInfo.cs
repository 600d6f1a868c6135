using Xunit;

// The programs under test share one X display and the user's registry and ports, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
