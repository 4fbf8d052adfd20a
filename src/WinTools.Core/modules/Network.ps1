# Сеть: адаптеры с адресами и DNS, прокси, связь со шлюзом и с -Target (по умолчанию ya.ru). Один объект JSON.
param([string]$Target = '')
$ErrorActionPreference = 'SilentlyContinue'
function Reach($h) {
    $p = @(Test-Connection -ComputerName $h -Count 2)
    [pscustomobject]@{
        host = $h; dns = if ($h -match '^[\d.]+$') { $null } else { [bool](Resolve-DnsName $h -QuickTimeout | Select-Object -First 1) }
        ping = $p.Count -gt 0; ms = if ($p.Count) { [math]::Round(($p | Measure-Object ResponseTime -Average).Average) } else { $null }
    }
}
$cfg = @{}
Get-NetIPConfiguration | ForEach-Object { $cfg["$($_.InterfaceIndex)"] = $_ }
$adapters = @(foreach ($a in Get-NetAdapter) {
    $c = $cfg["$($a.ifIndex)"]
    [pscustomobject]@{
        name = $a.Name; description = $a.InterfaceDescription; status = "$($a.Status)"; speed = "$($a.LinkSpeed)"; mac = $a.MacAddress
        ipv4 = @($c.IPv4Address | ForEach-Object { $_.IPAddress }); gateway = @($c.IPv4DefaultGateway | ForEach-Object { $_.NextHop })
        dns = @($c.DNSServer | Where-Object { $_.AddressFamily -eq 2 } | ForEach-Object { $_.ServerAddresses })
    }
})
$proxy = Get-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings'
$gw = @($adapters | Where-Object { $_.status -eq 'Up' } | ForEach-Object { $_.gateway } | Where-Object { $_ }) | Select-Object -First 1
[pscustomobject]@{
    adapters = $adapters
    proxy = [pscustomobject]@{ enabled = $proxy.ProxyEnable -eq 1; server = "$($proxy.ProxyServer)"; auto_config = "$($proxy.AutoConfigURL)" }
    reach = @(@($gw, $(if ($Target) { $Target } else { 'ya.ru' })) | Where-Object { $_ } | ForEach-Object { Reach $_ })
} | ConvertTo-Json -Depth 4 -Compress
