using Xunit;

// The jobs share the registry, the data folders and the stand-in server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
