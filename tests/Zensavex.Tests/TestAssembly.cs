// The tests share process-wide state (environment variables, the loopback ports they bind, the user's pipe
// name), so the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
