using Xunit;

// The tests share the program's static state, its database and its ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
