# Deletes the BrinoTiaAgent task and stops the watchdog, the hotkeys and the agent through their pid
# files, in that order, so the watchdog can't start the agent again.
schtasks.exe /Delete /TN BrinoTiaAgent /F 2>$null | Out-Null
foreach ($name in 'watchdog.pid', 'hotkeys.pid', 'agent.pid') {
    $pidFile = Join-Path $PSScriptRoot $name
    if (Test-Path $pidFile) {
        Stop-Process -Id ([int](Get-Content $pidFile -Raw)) -Force -ErrorAction SilentlyContinue
        Remove-Item $pidFile
    }
}
Write-Output "Tarea BrinoTiaAgent eliminada y procesos detenidos."
