@echo off
set SERVER_NAME=My Valheim Server
set SERVER_PORT=2456
set SERVER_WORLD=Dedicated
set SERVER_PASSWORD=secret
set SERVER_PUBLIC=1
set SteamAppId=892970

cd /d "%~dp0"

:start
valheim_server.exe -nographics -batchmode -name "%SERVER_NAME%" -port %SERVER_PORT% -world "%SERVER_WORLD%" -password "%SERVER_PASSWORD%" -public %SERVER_PUBLIC%
echo Server exited, restarting in 5 seconds...
timeout /t 5 /nobreak >nul
goto start
