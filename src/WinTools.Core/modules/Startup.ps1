# Автозагрузка: ключи Run и папки «Автозагрузка»; enabled — по StartupApproved, как в Диспетчере задач. Массив JSON.
$ErrorActionPreference = 'SilentlyContinue'
function On($hive, $sub, $name) {
    $b = (Get-ItemProperty "$hive\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\$sub").$name
    -not $b -or ($b[0] -band 1) -eq 0
}
$run = 'Software\Microsoft\Windows\CurrentVersion\Run'
$list = @(foreach ($r in ('HKCU:', $run, 'Run'), ('HKLM:', $run, 'Run'), ('HKLM:', 'Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run', 'Run32')) {
    $k = Get-Item "$($r[0])\$($r[1])"
    if (-not $k) { continue }
    foreach ($n in @($k.GetValueNames() | Where-Object { $_ })) {
        [pscustomobject]@{ name = $n; command = "$($k.GetValue($n))"; location = "$($r[0])\$($r[1])"; enabled = (On $r[0] $r[2] $n) }
    }
})
$shell = New-Object -ComObject WScript.Shell
foreach ($f in ('HKCU:', 'Startup'), ('HKLM:', 'CommonStartup')) {
    $dir = [Environment]::GetFolderPath($f[1])
    if (-not $dir) { continue }
    foreach ($i in Get-ChildItem -LiteralPath $dir -File | Where-Object { $_.Name -ne 'desktop.ini' }) {
        $target = $i.FullName
        if ($i.Extension -eq '.lnk') { $target = $shell.CreateShortcut($i.FullName).TargetPath }
        $list += [pscustomobject]@{ name = $i.Name; command = "$target"; location = $dir; enabled = (On $f[0] 'StartupFolder' $i.Name) }
    }
}
ConvertTo-Json -InputObject $list -Depth 3 -Compress
