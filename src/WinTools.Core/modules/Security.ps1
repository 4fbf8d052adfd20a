# Безопасность: антивирусы (Центр безопасности), Защитник, угрозы, брандмауэр, UAC, файл hosts. Один объект JSON.
$ErrorActionPreference = 'SilentlyContinue'
function D($x) { if ($x) { ([datetime]$x).ToString('yyyy-MM-dd HH:mm') } }
$mp = Get-MpComputerStatus
[pscustomobject]@{
    antivirus = @(Get-CimInstance -Namespace root\SecurityCenter2 -ClassName AntiVirusProduct | ForEach-Object {
        [pscustomobject]@{ name = $_.displayName; enabled = ($_.productState -band 0x1000) -ne 0; up_to_date = ($_.productState -band 0x10) -eq 0; path = $_.pathToSignedReportingExe }
    })
    defender = if ($mp) {
        [pscustomobject]@{ enabled = $mp.AntivirusEnabled; realtime = $mp.RealTimeProtectionEnabled; tamper_protected = $mp.IsTamperProtected
            signatures = "$($mp.AntivirusSignatureVersion)"; signatures_updated = D $mp.AntivirusSignatureLastUpdated; quick_scan = D $mp.QuickScanEndTime }
    } else { $null }
    threats = @(Get-MpThreat | ForEach-Object { "$($_.ThreatName)" })
    firewall = @(Get-NetFirewallProfile | ForEach-Object { [pscustomobject]@{ profile = "$($_.Name)"; enabled = "$($_.Enabled)" -eq 'True' } })
    uac = (Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System').EnableLUA -ne 0
    hosts = @(Get-Content "$env:SystemRoot\System32\drivers\etc\hosts" | Where-Object { $_ -match '^\s*[^#\s]' } | ForEach-Object { $_.Trim() })
} | ConvertTo-Json -Depth 4 -Compress
