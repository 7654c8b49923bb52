# Stand-in for the controller's Get-BrokerMachine: the machines in "controller" of the stand-in
# machine's machine.json whose DNS name is the one asked for. The controller answers only to its
# own name (-AdminAddress). This machine's own names (localhost, its host name) stand for the
# stand-in VDA, whose DNS name is computerName.domain of machine.json.
function Get-BrokerMachine {
    param([string]$AdminAddress, [string]$DNSName)
    $machine = Get-Content -Raw -Path (Join-Path ([WindowsStandIn.Machine]::Folder) 'machine.json') | ConvertFrom-Json
    $controller = $machine.controller
    if (-not $controller -or $controller.name -ne $AdminAddress) {
        throw "The controller $AdminAddress could not be contacted."
    }
    if ($DNSName -in @('localhost', [System.Net.Dns]::GetHostName())) {
        $DNSName = "$($machine.computerName).$($machine.domain)"
    }
    $controller.machines | Where-Object { -not $DNSName -or $_.DNSName -like $DNSName }
}
