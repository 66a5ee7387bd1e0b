# 自动爆灯的发送脚本：找开播助手要 token，等开播，进厅后每 IntervalSec 秒发一次表情。
# 每行输出给主界面看：「√ 已发」算成功，「×」算失败，「还没开播」「进厅：」改状态。
# 退出码：0 = 停止标志 / 发够 Count 次；2 = token 过期；3 = 连不上开播助手
param(
    [int]$Count = 0,              # 0 = 不限次数
    [int]$IntervalSec = 5,
    [string]$Emotion = "爆灯",
    [string]$Api = "http://127.0.0.1:17890"
)

[Console]::OutputEncoding = [Text.Encoding]::GetEncoding(936)
$flag = Join-Path $PSScriptRoot "..\_stop.flag"

# 睡 sec 秒，每 0.2 秒看一眼停止标志；看到了返回 $true
function Nap([double]$sec)
{
    $end = [DateTime]::Now.AddSeconds($sec)
    while ([DateTime]::Now -lt $end)
    {
        if (Test-Path $flag) { return $true }
        Start-Sleep -Milliseconds 200
    }
    return (Test-Path $flag)
}

# 调开播助手的本机接口；401 = token 过期，直接退出 2
function Api([string]$method, [string]$path)
{
    try { return Invoke-RestMethod -Method $method -Uri ($Api + $path) -TimeoutSec 5 -UseBasicParsing }
    catch
    {
        if ($_.Exception.Response -and [int]$_.Exception.Response.StatusCode -eq 401)
        {
            Write-Output "token 过期了，开播助手不认，关掉客户端重开"
            exit 2
        }
        throw
    }
}

$token = $null
try { $token = (Api GET "/token").token } catch { }
if (-not $token) { Write-Output "连不上开播助手（$Api）"; exit 3 }

$sent = 0; $live = $false; $waiting = $false
while ($true)
{
    if (Test-Path $flag) { exit 0 }
    try
    {
        $room = Api GET "/room?token=$token"
        if (-not $room.live)
        {
            $live = $false
            if (-not $waiting) { Write-Output "还没开播，开播了自动开始"; $waiting = $true }
            if (Nap 1) { exit 0 }
            continue
        }
        $waiting = $false
        if (-not $live) { Write-Output "进厅：$($room.room)"; $live = $true }
        $r = Api POST "/send?token=$token&emotion=$([uri]::EscapeDataString($Emotion))"
        if ($r.ok) { $sent++; Write-Output "√ 已发「$Emotion」第 $sent 次" }
        else { Write-Output "× 没发出去：$($r.msg)" }
    }
    catch { Write-Output "× 出错：$($_.Exception.Message)" }
    if ($Count -gt 0 -and $sent -ge $Count) { exit 0 }
    if (Nap $IntervalSec) { exit 0 }
}
