# Checks the parts WSL needs and, with -Mode Repair (run elevated), puts back what is missing.
# Started by RalviTec's WSL dialog; every run keeps its log in -StateDir.
param(
    [ValidateSet('Check', 'Repair')] [string] $Mode = 'Check',
    [string] $ProfileDir = $env:USERPROFILE,
    [string] $StateDir = (Join-Path $env:LOCALAPPDATA 'RalviTec\wsl-repair'),
    # The texts below are English, which every language falls back to.
    [string] $Language = 'en'
)

New-Item -ItemType Directory -Force -Path $StateDir | Out-Null
Start-Transcript -Path (Join-Path $StateDir ('{0}-{1:yyyyMMdd-HHmmss}.log' -f $Mode.ToLower(), (Get-Date))) | Out-Null
$problems = 0

function Report([string] $name, [bool] $ok, [string] $detail) {
    if (-not $ok) { $script:problems++ }
    Write-Host ('[{0}] {1}{2}' -f ($(if ($ok) { ' OK ' } else { 'FAIL' }), $name, $(if ($detail) { ": $detail" } else { '' })))
}

# WSL itself answers.
$version = & wsl.exe --version 2>&1
Report 'wsl.exe --version' ($LASTEXITCODE -eq 0) (($version | Select-Object -First 1) -replace "`0", '')
& wsl.exe --status 2>&1 | Out-Null
Report 'wsl.exe --status' ($LASTEXITCODE -eq 0) ''

# The service that runs the distributions.
$service = Get-Service -Name WslService, LxssManager -ErrorAction SilentlyContinue | Select-Object -First 1
Report 'WSL service' ($null -ne $service -and $service.StartType -ne 'Disabled') $(if ($service) { "$($service.Name) $($service.Status)" } else { 'missing' })

# A .wslconfig that can't be read stops every distribution from starting.
$config = Join-Path $ProfileDir '.wslconfig'
$configOk = -not (Test-Path $config) -or ((Get-Content $config -Raw -ErrorAction SilentlyContinue) -notmatch '[^\x09\x0A\x0D\x20-\x7E\u00A0-\uFFFF]')
Report '.wslconfig' $configOk $config

if ($Mode -eq 'Repair') {
    foreach ($feature in 'Microsoft-Windows-Subsystem-Linux', 'VirtualMachinePlatform') {
        Enable-WindowsOptionalFeature -Online -FeatureName $feature -All -NoRestart -ErrorAction Continue | Out-Null
        Write-Host "Enabled $feature"
    }
    if (-not $configOk) {
        Move-Item $config (Join-Path $StateDir ('wslconfig-{0:yyyyMMdd-HHmmss}.bak' -f (Get-Date))) -Force
        Write-Host "Set aside $config"
    }
    if ($service) { Set-Service -Name $service.Name -StartupType Automatic; Restart-Service -Name $service.Name -Force -ErrorAction Continue }
    & wsl.exe --update
    & wsl.exe --shutdown
    Write-Host 'Repair finished. Restart Windows if a feature was enabled just now.'
}
elseif ($problems -gt 0) {
    Write-Host "$problems problem(s) found. The WSL dialog's Repair puts them right."
}

Stop-Transcript | Out-Null
exit $problems
