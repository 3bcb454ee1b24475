# Starts run-agent.ps1 in a hidden PowerShell.
$script = Join-Path $PSScriptRoot 'run-agent.ps1'
Start-Process powershell.exe -ArgumentList "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File `"$script`""
Write-Output "Agente iniciado."
