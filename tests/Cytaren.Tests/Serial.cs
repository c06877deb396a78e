// The jobs keep their working settings in static state (Features.S, the connector settings), one job at a
// time as the programs run them, so the tests run one at a time too.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
