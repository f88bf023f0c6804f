using Xunit;

// The host sets its services on the static MapsServices: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
