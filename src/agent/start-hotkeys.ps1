# Starts hotkeys.ps1 in a hidden PowerShell when $HotkeysEnabled.
. (Join-Path $PSScriptRoot 'agent.config.ps1')
if ($HotkeysEnabled) {
    $script = Join-Path $PSScriptRoot 'hotkeys.ps1'
    Start-Process powershell.exe -ArgumentList "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File `"$script`""
    Write-Output "Atajos de teclado iniciados."
}
