using Xunit;

// The tests share Trace.Listeners, the environment and Mono's registry cache of this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
