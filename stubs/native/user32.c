/* Stand-in for Windows user32.dll (Linux shared object named user32.dll): the keyboard state
   the plug-in polls. The host holds and releases keys through SetKeyHeld. */
static volatile unsigned char held[256];

void SetKeyHeld(int vk, int h) { if (vk >= 0 && vk < 256) held[vk] = h != 0; }
short GetAsyncKeyState(int vk) { return (vk >= 0 && vk < 256 && held[vk]) ? (short)0x8000 : 0; }
int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }
