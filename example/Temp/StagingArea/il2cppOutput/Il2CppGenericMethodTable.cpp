// Stand-in for the converter's table of generic methods.
#include "GeneratedMethods.h"

extern const int g_Il2CppGenericMethodCount = 0;
