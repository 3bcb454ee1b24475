# Replaces any earlier install, registers the BrinoTiaAgent task that runs startup-bootstrap.ps1 at
# logon, and runs startup-bootstrap.ps1 so the agent is active now.
# Legacy argument passing hands the escaped quotes to schtasks.exe as Windows PowerShell 5.1 does.
$PSNativeCommandArgumentPassing = 'Legacy'
$TaskName = 'BrinoTiaAgent'
& (Join-Path $PSScriptRoot 'uninstall-autostart.ps1')
$bootstrap = Join-Path $PSScriptRoot 'startup-bootstrap.ps1'
schtasks.exe /Create /TN $TaskName /TR "powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \`"$bootstrap\`"" /SC ONLOGON /F
if ($LASTEXITCODE -ne 0) {
    Write-Error "No se pudo registrar la tarea $TaskName."
    exit 1
}
& $bootstrap
