# Ошибки журналов событий за -Days дней, сгруппированные по источнику и коду: число, последний раз, сообщение. {groups: [...]}.
param([int]$Days = 7, [string]$Log = '', [string]$Level = '')
$ErrorActionPreference = 'SilentlyContinue'
$logs = @(if ($Log) { $Log } else { 'System', 'Application' })
$levels = switch -Wildcard ($Level.ToLower()) { 'crit*' { 1 } 'warn*' { 1, 2, 3 } 'info*' { 1, 2, 3, 4 } default { 1, 2 } }
$events = @(foreach ($l in $logs) {
    Get-WinEvent -FilterHashtable @{ LogName = $l; Level = $levels; StartTime = (Get-Date).AddDays(-$Days) } -MaxEvents 1000
})
$groups = @($events | Group-Object LogName, ProviderName, Id | ForEach-Object {
    $e = $_.Group[0]
    $msg = "$($e.Message)" -replace '\s+', ' '
    [pscustomobject]@{
        log = $e.LogName; source = $e.ProviderName; id = $e.Id; level = "$($e.LevelDisplayName)"; count = $_.Count
        first = $_.Group[-1].TimeCreated.ToString('yyyy-MM-dd HH:mm'); last = $e.TimeCreated.ToString('yyyy-MM-dd HH:mm')
        message = $msg.Substring(0, [math]::Min(300, $msg.Length))
    }
} | Sort-Object count -Descending | Select-Object -First 40)
[pscustomobject]@{ days = $Days; logs = $logs; total = $events.Count; groups = $groups } | ConvertTo-Json -Depth 4 -Compress
