// Stand-in for the editor's template umbrella header of the framework target.
