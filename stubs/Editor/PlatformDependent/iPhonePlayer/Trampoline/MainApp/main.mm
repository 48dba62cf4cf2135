// Stand-in for the editor's template app entry point.
