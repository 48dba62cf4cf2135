// Stand-in for the editor's template native plugin Metal header.
