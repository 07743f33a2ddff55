# Loads the example cmdlet into PowerShell and runs it: pwsh -File examples/filtering.ps1
$library = Join-Path $PSScriptRoot '../Obrotro.Fma.Sdk.Filtering/bin/Debug/net10.0/Obrotro.Fma.Sdk.Filtering.dll'
Add-Type -Path $library
$cmdlet = Add-Type -Path (Join-Path $PSScriptRoot 'GetBrokerDesktopCommand.cs') -PassThru -ReferencedAssemblies $library, ([psobject].Assembly.Location), System.Runtime, System.Collections, netstandard
Import-Module -Assembly $cmdlet[0].Assembly

$names = @('Sales\Desk1', 'Sales\Desk2')
$owner = [guid]'6f9619ff-8b86-d011-b42d-00cf4fc964ff'
$request, $desktops = Get-BrokerDesktop -Name 'Sales*' -Since '2026-12-01 08:00' -ReturnTotal -Property name, SessionState `
    -Filter '$names -contains Name -and OwnerId -eq $owner -and Enabled -eq $true -and LastConnectionTime -gt "2026-12-01"'
$request.GetEnumerator() | Sort-Object Key | ForEach-Object {
    $value = if ($_.Value -is [System.Collections.IDictionary]) { ($_.Value.GetEnumerator() | ForEach-Object { "$($_.Key)=$($_.Value) [$($_.Value.GetType().Name)]" }) -join '; ' } else { $_.Value }
    '{0,-20}{1}' -f $_.Key, $value
}
$desktops | ForEach-Object { '{0}  {1}' -f $_.PSObject.TypeNames[0], (($_.PSObject.Properties | ForEach-Object { "$($_.Name)=$($_.Value)" }) -join ' ') }
