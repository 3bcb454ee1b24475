# Deletes the BrinoTiaAgent task and stops the watchdog, the hotkeys and the agent through their pid
# files, in that order, so the watchdog can't start the agent again; exits 1 when the task is still
# registered.
schtasks.exe /Delete /TN BrinoTiaAgent /F 2>$null | Out-Null
foreach ($name in 'watchdog.pid', 'hotkeys.pid', 'agent.pid') {
    $pidFile = Join-Path $PSScriptRoot $name
    if (Test-Path $pidFile) {
        Stop-Process -Id ([int](Get-Content $pidFile -Raw)) -Force -ErrorAction SilentlyContinue
        Remove-Item $pidFile
    }
}
schtasks.exe /Query /TN BrinoTiaAgent 2>$null | Out-Null
if ($LASTEXITCODE -eq 0) {
    Write-Error "No se pudo eliminar la tarea BrinoTiaAgent."
    exit 1
}
Write-Output "Tarea BrinoTiaAgent eliminada y procesos detenidos."
