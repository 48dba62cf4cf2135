// Stand-in for the editor's trampoline crash reporting header; the build program rewrites each define.
#pragma once

#define ENABLE_IOS_CRASH_REPORTING 0
#define ENABLE_OBJC_UNCAUGHT_EXCEPTION_HANDLER 0
#define ENABLE_CUSTOM_CRASH_REPORTER 0
#define ENABLE_CRASH_REPORT_SUBMISSION 0
