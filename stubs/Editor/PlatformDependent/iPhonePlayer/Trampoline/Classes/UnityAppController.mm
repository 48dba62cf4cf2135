// Stand-in for the editor's template application controller.
