using Xunit;

// The driver, the instrument service stand-in and the message bus are process-wide, as they are
// in the host: the tests take them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
