// Stand-in for the editor's template list of the dynamic player library's functions.
