# Устройства (Win32_PnPEntity): код ошибки ConfigManager (0 — работает), коды оборудования, драйвер. Массив JSON.
param([switch]$ProblemsOnly, [string]$Class = '')
$ErrorActionPreference = 'SilentlyContinue'
$texts = @{ 1 = 'настроено неверно'; 3 = 'драйвер повреждён'; 10 = 'не удаётся запустить'; 12 = 'не хватает ресурсов'; 14 = 'нужна перезагрузка'
    18 = 'нужно переустановить драйвер'; 19 = 'ошибка в реестре'; 21 = 'удаляется'; 22 = 'отключено'; 24 = 'нет устройства или драйвера'
    28 = 'драйвер не установлен'; 31 = 'работает неправильно'; 37 = 'драйвер не запустился'; 39 = 'драйвер повреждён или отсутствует'
    43 = 'остановлено после сбоя'; 45 = 'не подключено'; 48 = 'драйвер заблокирован'; 52 = 'подпись драйвера не проверена' }
$drivers = @{}
Get-CimInstance Win32_PnPSignedDriver | ForEach-Object { if ($_.DeviceID) { $drivers[$_.DeviceID] = $_ } }
$list = @(foreach ($d in Get-CimInstance Win32_PnPEntity) {
    try {
        $err = [int]$d.ConfigManagerErrorCode
        if (($ProblemsOnly -and $err -in 0, 45) -or ($Class -and "$($d.PNPClass)" -notlike $Class)) { continue }
        $drv = $drivers[$d.DeviceID]
        [pscustomobject]@{
            name = $d.Name; class = "$($d.PNPClass)"; instance_id = $d.DeviceID; error = $err
            error_text = if (-not $err) { '' } elseif ($texts[$err]) { $texts[$err] } else { "код $err" }
            hardware_ids = @($d.HardwareID | Where-Object { $_ })
            driver_version = $drv.DriverVersion
            driver_date = if ($drv.DriverDate) { ([datetime]$drv.DriverDate).ToString('yyyy-MM-dd') } else { $null }
            driver_provider = $drv.DriverProviderName
        }
    } catch { }
})
ConvertTo-Json -InputObject $list -Depth 4 -Compress
