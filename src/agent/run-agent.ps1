# Runs the companion agent in the foreground with the settings of agent.config.ps1.
. (Join-Path $PSScriptRoot 'agent.config.ps1')
$env:BRINOTIA_AGENT_CONFIG = @{
    ServerBaseUrl = $ServerBaseUrl; MonitorPin = $MonitorPin; MonitorToken = $MonitorToken
    PlayerUrl = $PlayerUrl; ForceSecondary = $ForceSecondary; SecondaryX = $SecondaryX; SecondaryY = $SecondaryY
    BrowserExe = $BrowserExe; PollMs = $PollMs; HeartbeatMs = $HeartbeatMs; AgentName = $AgentName
} | ConvertTo-Json -Compress
& $NodeExe (Join-Path $PSScriptRoot 'companion.mjs')
exit $LASTEXITCODE
