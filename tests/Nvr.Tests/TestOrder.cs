using Xunit;

// One class at a time: each starts its own camera stand-in, whose encoders would otherwise
// compete for the machine's two cores and make timings in the others fail.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
