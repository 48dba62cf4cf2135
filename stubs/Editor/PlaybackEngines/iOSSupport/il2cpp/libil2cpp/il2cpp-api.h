// Stand-in for the runtime source of the C++ converter (public API header).
