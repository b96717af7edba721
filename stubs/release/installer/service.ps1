# Stand-in for the QR Order release's service script. A real one registers the order server as a
# Windows service with its firewall rules; this one keeps the registration as a file beside itself.
#   install -AppDir DIR -DataDir DIR -Port N   (N 0: a free loopback port) prints PORT=N
#   uninstall -AppDir DIR                       says what it removed
param(
  [Parameter(Position = 0)][string]$Action,
  [string]$AppDir,
  [string]$DataDir,
  [int]$Port = 0
)
$ErrorActionPreference = 'Stop'
$registration = Join-Path $AppDir 'installer/service.registered'
switch ($Action) {
  'install' {
    New-Item -ItemType Directory -Force -Path $DataDir | Out-Null
    if ($Port -eq 0) {
      $listener = [System.Net.Sockets.TcpListener]::new([System.Net.IPAddress]::Loopback, 0)
      $listener.Start()
      $Port = $listener.LocalEndpoint.Port
      $listener.Stop()
    }
    Set-Content -Path $registration -Value "qr-order port=$Port data=$DataDir"
    "service qr-order registered for $DataDir"
    "PORT=$Port"
    exit 0
  }
  'uninstall' {
    if (Test-Path $registration) {
      "removed the service: $(Get-Content $registration)"
      Remove-Item $registration
    } else {
      'no service was registered'
    }
    exit 0
  }
}
Write-Error "unknown action: $Action"
exit 2
