// Stand-in for the runtime source of the base library (main header).
