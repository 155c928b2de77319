# PC-Setup.ps1: the setup script that PCSetup.exe embeds, verifies by its SHA-256 and runs.
$user = [Environment]::UserName
Write-Output "PC-Setup.ps1 running as $user in $PSScriptRoot"
exit 0
