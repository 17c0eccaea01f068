/* Stand-in for the keyboard of user32.dll: GetAsyncKeyState, and SetKeyDown, which only the host calls. */
static short keys[256];

short GetAsyncKeyState(int vKey) { return keys[vKey & 255]; }

void SetKeyDown(int vKey, int down) { keys[vKey & 255] = down ? (short)0x8000 : 0; }
