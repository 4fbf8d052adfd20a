# Синие экраны: дампы в Windows\Minidump и MEMORY.DMP, записи BugCheck и внезапные выключения за 30 дней. {dumps: [...], ...}.
$ErrorActionPreference = 'SilentlyContinue'
function D($x) { if ($x) { ([datetime]$x).ToString('yyyy-MM-dd HH:mm') } }
$files = @(Get-ChildItem "$env:SystemRoot\Minidump" -Filter *.dmp) + @(Get-Item "$env:SystemRoot\MEMORY.DMP")
$dumps = @($files | Where-Object { $_ } | Sort-Object LastWriteTime -Descending | Select-Object -First 30 | ForEach-Object {
    [pscustomobject]@{ file = $_.Name; path = $_.FullName; date = D $_.LastWriteTime; size_kb = [math]::Round($_.Length / 1KB) }
})
$bugchecks = @(Get-WinEvent -FilterHashtable @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-WER-SystemErrorReporting'; Id = 1001 } -MaxEvents 20 | ForEach-Object {
    [pscustomobject]@{ date = D $_.TimeCreated; message = "$($_.Message)" -replace '\s+', ' ' }
})
$shutdowns = @(Get-WinEvent -FilterHashtable @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-Kernel-Power'; Id = 41; StartTime = (Get-Date).AddDays(-30) })
[pscustomobject]@{ dumps = $dumps; bugchecks = $bugchecks; unexpected_shutdowns_30d = $shutdowns.Count; last_unexpected_shutdown = D ($shutdowns | Select-Object -First 1).TimeCreated } |
    ConvertTo-Json -Depth 4 -Compress
