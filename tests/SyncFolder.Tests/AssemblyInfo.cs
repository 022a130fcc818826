using Xunit;

// Each test starts the helper, which counts the running helpers by name: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
