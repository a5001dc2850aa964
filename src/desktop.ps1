# Orbit desktop client: keeps Orbit in the tray, opens its window and shows routine notices.
# Started by OrbitClient.exe --run-client; Windows PowerShell 5.1.
param(
    [Parameter(Mandatory = $true)][string]$DataDir,
    [Parameter(Mandatory = $true)][string]$Url,
    [Parameter(Mandatory = $true)][string]$ClientToken
)
Add-Type -AssemblyName System.Windows.Forms, System.Drawing
[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12

$instance = New-Object System.Threading.Mutex($false, 'Local\OrbitLifeClient')
try { if (-not $instance.WaitOne(0)) { exit } } catch [System.Threading.AbandonedMutexException] { }
$openRequest = New-Object System.Threading.EventWaitHandle($false, [System.Threading.EventResetMode]::AutoReset, 'Local\OrbitLifeClient.Open')
$updateRequest = New-Object System.Threading.EventWaitHandle($false, [System.Threading.EventResetMode]::AutoReset, 'Local\OrbitLifeClient.Update')
$windows = New-Object System.Collections.ArrayList
$shown = @{}
$notices = New-Object System.Collections.Queue
$sound = New-Object System.Media.SoundPlayer (Join-Path $DataDir 'orbit-notification.wav')

function Open-Orbit {
    $window = Start-Process -FilePath (Join-Path $DataDir 'OrbitClient.exe') -ArgumentList '--window', ('"' + $Url + '/#desktop=' + $ClientToken + '"') -PassThru
    [void]$windows.Add($window)
}

# One balloon at a time: the next notice waits until the shown one closes.
function Show-Notice {
    if ($tray.Tag -or $notices.Count -eq 0) { return }
    $notice = $notices.Dequeue()
    $tray.Tag = $true
    $tray.ShowBalloonTip(10000, [string]$notice.title, [string]$notice.message, [System.Windows.Forms.ToolTipIcon]::Info)
    try { $sound.Play() } catch { }
}

# A failed request is tried again at the next minute.
function Read-Notices {
    try {
        foreach ($notice in (Invoke-RestMethod -Uri "$Url/api/desktop/notifications/$ClientToken" -TimeoutSec 15)) {
            if (-not $shown.ContainsKey([string]$notice.id)) {
                $shown[[string]$notice.id] = $true
                $notices.Enqueue($notice)
            }
        }
        Show-Notice
    } catch { }
}

$menu = New-Object System.Windows.Forms.ContextMenuStrip
[void]$menu.Items.Add('Abrir Orbit', $null, { Open-Orbit })
[void]$menu.Items.Add('Salir', $null, { [System.Windows.Forms.Application]::Exit() })
$tray = New-Object System.Windows.Forms.NotifyIcon
$tray.Icon = New-Object System.Drawing.Icon (Join-Path $DataDir 'orbit.ico')
$tray.Text = 'Orbit'
$tray.ContextMenuStrip = $menu
$tray.Visible = $true
$tray.add_DoubleClick({ Open-Orbit })
$tray.add_BalloonTipClicked({ $tray.Tag = $null; Open-Orbit; Show-Notice })
$tray.add_BalloonTipClosed({ $tray.Tag = $null; Show-Notice })

$requests = New-Object System.Windows.Forms.Timer
$requests.Interval = 500
$requests.add_Tick({
    if ($openRequest.WaitOne(0)) { Open-Orbit }
    if ($updateRequest.WaitOne(0)) {
        foreach ($window in $windows) { if (-not $window.HasExited) { [void]$window.CloseMainWindow() } }
        [System.Windows.Forms.Application]::Exit()
    }
})
$poll = New-Object System.Windows.Forms.Timer
$poll.Interval = 60000
$poll.add_Tick({ Read-Notices })

Open-Orbit
Read-Notices
$requests.Start()
$poll.Start()
[System.Windows.Forms.Application]::Run()
$tray.Dispose()
$instance.ReleaseMutex()
