// Stand-in for the C++ that the converter makes from the game's scripts.
#include "GeneratedMethods.h"

void GameManager_Update_m0(void* __this)
{
}
