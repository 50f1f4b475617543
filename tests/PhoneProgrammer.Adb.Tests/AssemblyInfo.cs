// The tests set STUB_DEVICES for the whole process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
