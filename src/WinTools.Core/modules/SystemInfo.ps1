# Сведения о системе: Windows, железо, память, время работы. Один объект JSON.
$ErrorActionPreference = 'SilentlyContinue'
function D($x) { if ($x) { ([datetime]$x).ToString('yyyy-MM-dd HH:mm') } }
$os = Get-CimInstance Win32_OperatingSystem
$cs = Get-CimInstance Win32_ComputerSystem
$cpu = @(Get-CimInstance Win32_Processor)
$bios = Get-CimInstance Win32_BIOS
$nt = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion'
[pscustomobject]@{
    os = $os.Caption; version = $os.Version; display_version = $nt.DisplayVersion; build = "$($os.BuildNumber).$($nt.UBR)"; arch = $os.OSArchitecture
    installed = D $os.InstallDate; last_boot = D $os.LastBootUpTime
    uptime_hours = if ($os.LastBootUpTime) { [math]::Round(((Get-Date) - $os.LastBootUpTime).TotalHours, 1) } else { $null }
    manufacturer = $cs.Manufacturer; model = $cs.Model
    cpu = @($cpu | ForEach-Object { "$($_.Name)".Trim() }); cores = ($cpu | Measure-Object NumberOfCores -Sum).Sum; threads = ($cpu | Measure-Object NumberOfLogicalProcessors -Sum).Sum
    ram_gb = [math]::Round($cs.TotalPhysicalMemory / 1GB, 1); ram_free_gb = [math]::Round($os.FreePhysicalMemory / 1MB, 1)
    bios = "$($bios.Manufacturer) $($bios.SMBIOSBIOSVersion)".Trim(); bios_date = D $bios.ReleaseDate
    gpu = @(Get-CimInstance Win32_VideoController | ForEach-Object { [pscustomobject]@{ name = $_.Name; driver_version = $_.DriverVersion; driver_date = D $_.DriverDate } })
    secure_boot = $(try { Confirm-SecureBootUEFI -ErrorAction Stop } catch { $null })
    reboot_pending = (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired')
} | ConvertTo-Json -Depth 4 -Compress
