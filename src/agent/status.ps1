# Prints the server and PIN, whether the task is registered and the processes run, and the last
# lines of agent.log.
. (Join-Path $PSScriptRoot 'agent.config.ps1')
Write-Output "Servidor: $ServerBaseUrl"
Write-Output "PIN: $MonitorPin"
schtasks.exe /Query /TN BrinoTiaAgent 2>$null | Out-Null
Write-Output ("Tarea programada: " + $(if ($LASTEXITCODE -eq 0) { 'registrada' } else { 'no registrada' }))
$pidFiles = [ordered]@{ 'Agente' = 'agent.pid'; 'Watchdog' = 'watchdog.pid'; 'Atajos de teclado' = 'hotkeys.pid' }
foreach ($label in $pidFiles.Keys) {
    $pidFile = Join-Path $PSScriptRoot $pidFiles[$label]
    $running = (Test-Path $pidFile) -and (Get-Process -Id ([int](Get-Content $pidFile -Raw)) -ErrorAction SilentlyContinue)
    Write-Output ("${label}: " + $(if ($running) { 'en ejecucion' } else { 'detenido' }))
}
$log = Join-Path $PSScriptRoot 'agent.log'
if (Test-Path $log) {
    Write-Output "Ultimas lineas de agent.log:"
    Get-Content $log -Tail 10
}
