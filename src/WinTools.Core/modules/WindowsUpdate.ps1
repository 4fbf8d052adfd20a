# Центр обновления (COM Microsoft.Update.*): служба, последний поиск и установка, ожидающие (по последнему поиску Windows) и неудачные. Один объект JSON.
$ErrorActionPreference = 'SilentlyContinue'
function D($x) { if ($x) { ([datetime]$x).ToString('yyyy-MM-dd HH:mm') } }
$q = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
$pending = @(); $err = $null
try {
    $q.Online = $false # без долгого поиска в сети: то, что Windows уже нашла
    $pending = @(foreach ($u in $q.Search('IsInstalled=0 and IsHidden=0').Updates) {
        [pscustomobject]@{ title = $u.Title; kb = @($u.KBArticleIDs) -join ','; size_mb = [math]::Round($u.MaxDownloadSize / 1MB); severity = "$($u.MsrcSeverity)" }
    })
} catch { $err = $_.Exception.Message }
$n = $q.GetTotalHistoryCount()
$hist = @(if ($n) { $q.QueryHistory(0, [math]::Min($n, 80)) | Where-Object { $_.Title } })
$a = (New-Object -ComObject Microsoft.Update.AutoUpdate).Results
$svc = Get-Service wuauserv
$reboot = (New-Object -ComObject Microsoft.Update.SystemInfo).RebootRequired
[pscustomobject]@{
    service = "$($svc.Status)"; start_type = "$($svc.StartType)"
    last_search = D $a.LastSearchSuccessDate; last_install = D $a.LastInstallationSuccessDate
    reboot_required = $reboot
    pending = $pending; search_error = $err
    installed = @($hist | Where-Object { $_.ResultCode -eq 2 } | Select-Object -First 8 | ForEach-Object { [pscustomobject]@{ title = $_.Title; date = D $_.Date } })
    failed = @($hist | Where-Object { $_.ResultCode -in 4, 5 } | Select-Object -First 10 | ForEach-Object {
        [pscustomobject]@{ title = $_.Title; date = D $_.Date; code = '0x{0:X8}' -f $_.HResult } })
} | ConvertTo-Json -Depth 4 -Compress
