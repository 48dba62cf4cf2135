// Stand-in for the editor's trampoline header of the generated feature registration.
#pragma once

void RegisterFeatures();
