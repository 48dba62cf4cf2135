// Stand-in for the editor's template bridge to the dynamic player library (simulator builds).
