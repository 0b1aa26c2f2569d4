using Xunit;

// The engine stand-in keeps one scene, one clock and one input state per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
