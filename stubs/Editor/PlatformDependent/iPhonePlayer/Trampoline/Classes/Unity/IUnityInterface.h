// Stand-in for the editor's template native plugin interface header.
