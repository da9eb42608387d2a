@echo off
rem MacAltTab launcher: starts MacAltTab.dll through the dotnet host in a minimized window.
cd /d "%~dp0"
start "" /min dotnet "%~dp0MacAltTab.dll"
