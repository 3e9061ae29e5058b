// One window system and shared static settings (Theme, Updater): the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
