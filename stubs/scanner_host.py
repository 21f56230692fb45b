#!/usr/bin/env python3
"""Stand-in for the scanner's software, the host program that starts GDUploadExec for sign-in.

It creates the shared memory STOCheckSignInGoogleMapObject (struct S2O_GDINF: a 1024-byte ANSI
refresh token, then a 4-byte BOOL finish flag) holding the stored token given ("" for none),
starts the exe in sign-in mode with the language and owner handle given, waits for it, and prints
the finish flag and the token that the mapping then holds. It exits with the exe's status.

Usage: scanner_host.py EXE TOKEN LANGUAGE HANDLE
"""
import struct, subprocess, sys
from multiprocessing import shared_memory

exe, token, language, handle = sys.argv[1:5]
memory = shared_memory.SharedMemory("STOCheckSignInGoogleMapObject", create=True, size=1028)
try:
    memory.buf[:1028] = struct.pack("<1024si", token.encode(), 0)
    status = subprocess.call(["mono", exe, language, handle])
    stored, finished = struct.unpack("<1024si", memory.buf[:1028])
    print("finish flag: %s" % ("TRUE" if finished else "FALSE"))
    print("token: %s" % stored.split(b"\0")[0].decode())
finally:
    memory.close()
    memory.unlink()
sys.exit(status)
