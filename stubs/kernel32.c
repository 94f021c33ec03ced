/*
 * Stand-in for kernel32's AttachConsole and FreeConsole, which Mono cannot find in its own process.
 * Both report success: under Mono the program already writes to the terminal that started it.
 * stubs/run builds it and puts it in with LD_PRELOAD.
 */
int AttachConsole(int process_id) { (void)process_id; return 1; }
int FreeConsole(void) { return 1; }
