using Xunit;

// The program keeps its settings in static state (credential file, storage roots, server
// addresses), so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
