# Тома со свободным местом и физические диски с их здоровьем. {volumes: [...], disks: [...]}.
$ErrorActionPreference = 'SilentlyContinue'
$volumes = @(foreach ($v in Get-Volume | Where-Object { $_.DriveLetter -and $_.Size } | Sort-Object DriveLetter) {
    [pscustomobject]@{
        drive = "$($v.DriveLetter):"; label = $v.FileSystemLabel; file_system = $v.FileSystem
        size_gb = [math]::Round($v.Size / 1GB, 1); free_gb = [math]::Round($v.SizeRemaining / 1GB, 1)
        free_pct = [math]::Round(100 * $v.SizeRemaining / $v.Size); health = "$($v.HealthStatus)"
    }
})
$disks = @(foreach ($d in Get-PhysicalDisk) {
    $r = $d | Get-StorageReliabilityCounter
    [pscustomobject]@{
        name = $d.FriendlyName; media = "$($d.MediaType)"; bus = "$($d.BusType)"; size_gb = [math]::Round($d.Size / 1GB)
        health = "$($d.HealthStatus)"; status = "$($d.OperationalStatus)"
        temperature = $r.Temperature; wear_pct = $r.Wear; read_errors = $r.ReadErrorsTotal; write_errors = $r.WriteErrorsTotal; power_on_hours = $r.PowerOnHours
    }
})
[pscustomobject]@{ volumes = $volumes; disks = $disks } | ConvertTo-Json -Depth 4 -Compress
