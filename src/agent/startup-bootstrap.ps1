# What runs at logon: the agent, the hotkeys and, in a hidden PowerShell, the watchdog loop.
& (Join-Path $PSScriptRoot 'start-agent.ps1')
& (Join-Path $PSScriptRoot 'start-hotkeys.ps1')
$loop = Join-Path $PSScriptRoot 'watchdog-loop.ps1'
Start-Process powershell.exe -ArgumentList "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File `"$loop`""
Write-Output "Watchdog iniciado."
