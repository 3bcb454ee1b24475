# Global hotkeys: $HotkeyModifiers plus $HotkeyCloneKey clones the displays, plus $HotkeyResumeKey
# extends them again, plus $HotkeyTranslatorKey opens the translator for $TranslatorTtlSec seconds.
$ErrorActionPreference = 'Stop'
. (Join-Path $PSScriptRoot 'agent.config.ps1')
$pidFile = Join-Path $PSScriptRoot 'hotkeys.pid'
Set-Content $pidFile $PID
Add-Type -Namespace BrinoTia -Name Hotkeys -MemberDefinition @'
[DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
[DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
[DllImport("user32.dll")] public static extern bool PeekMessage(out MSG msg, IntPtr hWnd, uint min, uint max, uint remove);
[StructLayout(LayoutKind.Sequential)]
public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int x; public int y; }
'@
$WM_HOTKEY = 0x0312
$modifierBits = @{ Alt = 1; Control = 2; Shift = 4; Win = 8 }
$modifiers = 0
foreach ($name in $HotkeyModifiers -split ',') { $modifiers = $modifiers -bor $modifierBits[$name.Trim()] }

$translator = $TranslatorUrl
if (-not $translator) { $translator = "$($ServerBaseUrl.TrimEnd('/'))/translator/$([uri]::EscapeDataString($MonitorPin))" }
$browserArgs = '--new-window'
if ($ForceSecondary) { $browserArgs += " --window-position=$SecondaryX,$SecondaryY" }
$windows = [System.Collections.Generic.List[object]]::new()
$keys = @{ 1 = $HotkeyCloneKey; 2 = $HotkeyResumeKey; 3 = $HotkeyTranslatorKey }
$actions = @{
    1 = { Start-Process DisplaySwitch.exe '/clone' }
    2 = { Start-Process DisplaySwitch.exe '/extend' }
    3 = { $windows.Add(@{ Process = (Start-Process $BrowserExe "$browserArgs $translator" -PassThru); Until = (Get-Date).AddSeconds($TranslatorTtlSec) }) }
}

try {
    foreach ($id in $keys.Keys) {
        if (-not [BrinoTia.Hotkeys]::RegisterHotKey([IntPtr]::Zero, $id, $modifiers, [int][char]$keys[$id].ToUpper())) {
            Write-Warning "No se pudo registrar el atajo $HotkeyModifiers+$($keys[$id])."
        }
    }
    $msg = New-Object BrinoTia.Hotkeys+MSG
    while ($true) {
        while ([BrinoTia.Hotkeys]::PeekMessage([ref]$msg, [IntPtr]::Zero, $WM_HOTKEY, $WM_HOTKEY, 1)) {
            try { & $actions[$msg.wParam.ToInt32()] } catch { Write-Warning $_ }
        }
        # Translator windows close after their time while the hotkeys keep working.
        foreach ($window in $windows.ToArray()) {
            if ((Get-Date) -ge $window.Until) {
                Stop-Process -Id $window.Process.Id -ErrorAction SilentlyContinue
                [void]$windows.Remove($window)
            }
        }
        Start-Sleep -Milliseconds 200
    }
} finally {
    Remove-Item $pidFile -ErrorAction SilentlyContinue
    foreach ($id in $keys.Keys) { [void][BrinoTia.Hotkeys]::UnregisterHotKey([IntPtr]::Zero, $id) }
}
