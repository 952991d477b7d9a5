/*
 * Stand-in for the one shell32 call of the launcher, for Mono on Linux, which loads it as
 * libshell32.so beside the exe. The taskbar grouping id of Windows has no counterpart here: the
 * call is accepted (S_OK) and changes nothing.
 */
int SetCurrentProcessExplicitAppUserModelID(const unsigned short *id) { (void)id; return 0; }
