# Нагрузка: ЦП и память, верхние -Top процессов по ЦП (сейчас) и по памяти. Один объект JSON.
param([int]$Top = 12)
$ErrorActionPreference = 'SilentlyContinue'
$os = Get-CimInstance Win32_OperatingSystem
$procs = @(Get-Process)
$load = (Get-CimInstance Win32_Processor | Measure-Object LoadPercentage -Average).Average
[pscustomobject]@{
    cpu_load = $load
    memory_used_pct = if ($os.TotalVisibleMemorySize) { [math]::Round(100 - 100 * $os.FreePhysicalMemory / $os.TotalVisibleMemorySize) } else { $null }
    processes = $procs.Count
    by_cpu = @(Get-CimInstance Win32_PerfFormattedData_PerfProc_Process | Where-Object { $_.Name -notin '_Total', 'Idle' } |
        Sort-Object PercentProcessorTime -Descending | Select-Object -First $Top | ForEach-Object {
            [pscustomobject]@{ name = $_.Name; id = $_.IDProcess; cpu_pct = [math]::Round($_.PercentProcessorTime / [Environment]::ProcessorCount, 1) } })
    by_memory = @($procs | Sort-Object WorkingSet64 -Descending | Select-Object -First $Top | ForEach-Object {
        [pscustomobject]@{ name = $_.ProcessName; id = $_.Id; memory_mb = [math]::Round($_.WorkingSet64 / 1MB); description = "$($_.Description)" } })
} | ConvertTo-Json -Depth 4 -Compress
