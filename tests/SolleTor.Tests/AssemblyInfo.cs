// Several tests listen on the service's fixed pipe names, so they must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
