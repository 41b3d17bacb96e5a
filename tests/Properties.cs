using Xunit;

// The plugin and the stand-in keep static state: no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
