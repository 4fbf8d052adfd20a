# Службы. -Filter: по имени; -NonMicrosoft: только сторонние; без ключей — сторонние и автоматические, которые не запущены. Массив JSON.
param([string]$Filter = '', [switch]$NonMicrosoft)
$ErrorActionPreference = 'SilentlyContinue'
$list = @(foreach ($s in Get-CimInstance Win32_Service) {
    try {
        if ($Filter -and $s.Name -notlike "*$Filter*" -and $s.DisplayName -notlike "*$Filter*") { continue }
        $exe = if ($s.PathName -match '^"?([^"]+?\.(exe|sys))') { [Environment]::ExpandEnvironmentVariables($Matches[1]) } else { '' }
        $company = if ($exe) { "$((Get-Item -LiteralPath $exe).VersionInfo.CompanyName)" } else { '' }
        $ms = $company -like '*Microsoft*'
        if (($NonMicrosoft -and $ms) -or (-not $Filter -and -not $NonMicrosoft -and $ms -and -not ($s.StartMode -eq 'Auto' -and $s.State -ne 'Running'))) { continue }
        [pscustomobject]@{
            name = $s.Name; display_name = $s.DisplayName; state = $s.State; start_mode = $s.StartMode; delayed = [bool]$s.DelayedAutoStart
            account = $s.StartName; path = $s.PathName; company = $company; exit_code = $s.ExitCode
        }
    } catch { }
})
ConvertTo-Json -InputObject $list -Depth 3 -Compress
