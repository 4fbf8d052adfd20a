# Установленные программы из разделов Uninstall реестра (без системных компонентов и обновлений). Массив JSON.
param([string]$Filter = '')
$ErrorActionPreference = 'SilentlyContinue'
$seen = @{}
$list = @(foreach ($p in Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*') {
    $name = "$($p.DisplayName)".Trim()
    if (-not $name -or $p.SystemComponent -eq 1 -or $p.ParentKeyName -or "$($p.ReleaseType)" -match 'Update|Hotfix') { continue }
    if (($Filter -and $name -notlike "*$Filter*") -or $seen["$name|$($p.DisplayVersion)"]) { continue }
    $seen["$name|$($p.DisplayVersion)"] = 1
    [pscustomobject]@{
        name = $name; version = "$($p.DisplayVersion)".Trim(); publisher = "$($p.Publisher)".Trim()
        installed = if ("$($p.InstallDate)" -match '^(\d{4})(\d\d)(\d\d)$') { "$($Matches[1])-$($Matches[2])-$($Matches[3])" } else { '' }
        size_mb = if ($p.EstimatedSize) { [math]::Round($p.EstimatedSize / 1KB) } else { $null }
        scope = if ($p.PSPath -like '*HKEY_CURRENT_USER*') { 'user' } else { 'machine' }
    }
})
ConvertTo-Json -InputObject @($list | Sort-Object name) -Depth 3 -Compress
