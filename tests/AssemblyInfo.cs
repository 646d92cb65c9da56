using Xunit;

// The simulated USB bus is one per process, like the real one: tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
