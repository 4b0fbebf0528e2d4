-- Stand-in client start script (not the real game's): published beside the stand-in BrareroClient.exe.
print("BrareroOT stand-in client")
