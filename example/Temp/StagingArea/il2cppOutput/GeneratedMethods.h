// Stand-in for a header that the converter makes beside its C++.
#pragma once

void GameManager_Update_m0(void* __this);
