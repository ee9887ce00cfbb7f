using Xunit;

// Globals.ServerName and the screenshot level are process-wide, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
