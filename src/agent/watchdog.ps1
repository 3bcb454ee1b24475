# One check: when the process in agent.pid is not running, starts the agent again.
$pidFile = Join-Path $PSScriptRoot 'agent.pid'
if (-not ((Test-Path $pidFile) -and (Get-Process -Id ([int](Get-Content $pidFile -Raw)) -ErrorAction SilentlyContinue))) {
    Write-Output "El agente no esta en ejecucion, se reinicia."
    & (Join-Path $PSScriptRoot 'start-agent.ps1')
}
