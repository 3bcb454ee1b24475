# Writes watchdog.pid, then runs watchdog.ps1 every 30 seconds, forever. The first check waits, so
# an agent that is just starting has time to write agent.pid.
Set-Content (Join-Path $PSScriptRoot 'watchdog.pid') $PID
while ($true) {
    Start-Sleep -Seconds 30
    & (Join-Path $PSScriptRoot 'watchdog.ps1')
}
