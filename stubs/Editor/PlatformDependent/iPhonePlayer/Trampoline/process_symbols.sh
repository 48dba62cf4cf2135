#!/bin/sh
# Stand-in for the editor template's symbol processing script that the crash reporting build phases run.
exit 0
