@echo off
rem Prepares the Classic client beside EvrotorLauncher.exe, which runs this script as
rem "Evrotor\Preparar.cmd /preparar" from its own folder and shows each line that it prints.
rem EVROTOR_LOCAL_ZIP names a chosen ZIP; with EVROTOR_ALLOW_DOWNLOAD=1 the client may be downloaded.
rem Exit codes: 0 ready, 1 error, 2 no client, 3 not the expected client.
setlocal EnableExtensions
if /i not "%~1"=="/preparar" exit /b 1
cd /d "%~dp0.." || exit /b 1
if exist "Classic\system\l2.exe" if exist "Classic\.evrotor-ready" goto :ready
if exist "Classic\" exit /b 1
set "ZIP=%EVROTOR_LOCAL_ZIP%"
set "PART=%CD%\Rivalis-Client-20261121.zip.evrotor-part"
if not defined ZIP if exist "Rivalis-Client-20261121.zip" set "ZIP=%CD%\Rivalis-Client-20261121.zip"
if defined ZIP goto :check
if not "%EVROTOR_ALLOW_DOWNLOAD%"=="1" exit /b 2
set "ZIP=%PART%"
set "SIZE=0"
if exist "%ZIP%" for %%F in ("%ZIP%") do set "SIZE=%%~zF"
if "%SIZE%"=="10864183664" goto :check
echo Descargando el cliente base de Classic...
echo Puedes volver a abrir el launcher para reanudar la descarga.
"%SystemRoot%\System32\curl.exe" --fail --location --proto =https --proto-redir =https --silent --show-error --retry 4 --retry-delay 3 --connect-timeout 20 --speed-limit 1024 --speed-time 45 --continue-at - --output "%ZIP%" "https://l2rivalis.com/files/Rivalis-Client-20261121.zip" || exit /b 1

:check
echo Comprobando el ZIP de Classic...
for %%F in ("%ZIP%") do if not "%%~zF"=="10864183664" goto :incompatible
set "HASH="
for /f "skip=1 delims=" %%H in ('certutil -hashfile "%ZIP%" SHA256') do if not defined HASH set "HASH=%%H"
set "HASH=%HASH: =%"
if /i not "%HASH%"=="574CB99A0EBCA3F5913DC4F90BCF77867CB2E6F91BB763BD93A3933A8318AE4F" goto :incompatible
echo Instalando Classic...
set "STAGING=%CD%\Classic.instalando-%RANDOM%%RANDOM%"
mkdir "%STAGING%" || exit /b 1
"%SystemRoot%\System32\tar.exe" -xf "%ZIP%" -C "%STAGING%" Animations L2text L2text_classic Maps music Sounds StaticMeshes system SysTextures Textures Video Voice || goto :failed
if not exist "%STAGING%\system\l2.exe" goto :failed
copy /y "Evrotor\L2.ini" "%STAGING%\system\L2.ini" >nul || goto :failed
mkdir "%STAGING%\Screenshot" || goto :failed
echo L2 Evrotor Classic>"%STAGING%\.evrotor-ready"
move "%STAGING%" "Classic" >nul || goto :failed
if /i "%ZIP%"=="%PART%" del "%ZIP%"

:ready
echo Cliente de Classic preparado.
exit /b 0

:incompatible
rem A bad download is removed so that the next one starts from zero; a chosen ZIP is left alone.
if /i "%ZIP%"=="%PART%" del "%ZIP%"
exit /b 3

:failed
rmdir /s /q "%STAGING%"
exit /b 1
