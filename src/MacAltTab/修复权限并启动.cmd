@echo off
rem MacAltTab repair: sets the program folder back to Medium integrity, then starts MacAltTab.exe.
icacls "%~dp0." /setintegritylevel (OI)(CI)M /T /C
start "" "%~dp0MacAltTab.exe"
