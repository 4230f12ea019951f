global using Xunit;

// The worker listens on one fixed socket, and the app on fixed ports: the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
