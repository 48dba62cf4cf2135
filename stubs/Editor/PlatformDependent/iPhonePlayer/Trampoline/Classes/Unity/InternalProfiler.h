// Stand-in for the editor's trampoline profiler header; the build program rewrites the define.
#pragma once

#define ENABLE_INTERNAL_PROFILER 0
