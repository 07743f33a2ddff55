<#
.SYNOPSIS
Checks that a service answers on a TCP port (for example the XML service on its port).
Reports an issue (a non-terminating error) when the port does not answer within the timeout.
#>
param(
    [Parameter(Mandatory = $true)][string] $HostName,
    [Parameter(Mandatory = $true)][int] $Port,
    [int] $TimeoutSeconds = 5
)

$client = [System.Net.Sockets.TcpClient]::new()
try {
    $watch = [System.Diagnostics.Stopwatch]::StartNew()
    $connected = $client.ConnectAsync($HostName, $Port).Wait([TimeSpan]::FromSeconds($TimeoutSeconds))
    if ($connected) {
        "${HostName}:$Port answered in $($watch.ElapsedMilliseconds) ms."
    } else {
        Write-Error "${HostName}:$Port did not answer within $TimeoutSeconds s."
    }
} catch {
    Write-Error "${HostName}:$Port did not answer: $($_.Exception.GetBaseException().Message)"
} finally {
    $client.Dispose()
}
