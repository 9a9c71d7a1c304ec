using Xunit;

// The engine stand-in and GameSystem are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
