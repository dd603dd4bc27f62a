using Xunit;

// The stand-in's registry, the external event queue, Utils and the console are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
