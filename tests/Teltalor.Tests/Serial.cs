// The program keeps its state in statics and reads its folders from the environment,
// so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
