// Stand-in for the editor's template test case file.
