/* Stand-in for Windows' user32.dll: the one call launcher.exe makes, built as libuser32.so for Mono. */
int AllowSetForegroundWindow(int processId)
{
	(void)processId;
	return 1;
}
