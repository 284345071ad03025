/* Stand-in for the Windows App Runtime's native Microsoft.WindowsAppRuntime.dll. */
int WindowsAppRuntime_EnsureIsLoaded(void) { return 0; }
