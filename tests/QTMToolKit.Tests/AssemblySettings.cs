using Xunit;

// The kernel's globals, debug windows and stop/abort flag are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
